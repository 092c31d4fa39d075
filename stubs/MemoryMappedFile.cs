// Stands in for IPCLibrary's MemoryMappedFile, which can't be had: it hands the work on to
// System.IO.MemoryMappedFiles, so whoever opens the same named map reads the data (on Windows any
// process; under Mono, which keeps named maps without a file in the process, the same process).
using System.IO.MemoryMappedFiles;

namespace IPCLibrary
{
    public class MemoryMappedFile
    {
        private System.IO.MemoryMappedFiles.MemoryMappedFile m_File;
        private MemoryMappedViewAccessor m_View;

        /// <summary>
        /// Creates the named map of size bytes, or opens it where it exists.
        /// </summary>
        public MemoryMappedFile(int size, string name)
        {
            m_File = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateOrOpen(name, size);
            m_View = m_File.CreateViewAccessor();
        }

        /// <summary>
        /// count elements from buffer[bufferOffset] land at element dataOffset of the map.
        /// </summary>
        public void Write(double[] buffer, int bufferOffset, int dataOffset, int count)
        {
            m_View.WriteArray((long)dataOffset * sizeof(double), buffer, bufferOffset, count);
        }

        public void Write(float[] buffer, int bufferOffset, int dataOffset, int count)
        {
            m_View.WriteArray((long)dataOffset * sizeof(float), buffer, bufferOffset, count);
        }
    }
}
