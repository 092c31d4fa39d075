// Stands in for the DataBuffer and Signal types of Agilent.SAPhysics.DSPSignal, which can't be
// had: a DataBuffer wraps an array, and a Signal keeps the buffers assigned to it as its data.
namespace Agilent.SAPhysics.DSPSignal
{
    public class DataBuffer<T>
    {
        private T[] m_Array;
        private int m_Length;
        private int m_Offset;

        /// <summary>
        /// Wraps array as it is, or a copy of it when copy is true.
        /// </summary>
        public DataBuffer(T[] array, int length, int offset, bool copy)
        {
            m_Array = copy ? (T[])array.Clone() : array;
            m_Length = length;
            m_Offset = offset;
        }

        public T[] Array { get { return m_Array; } }
        public int Length { get { return m_Length; } }
        public int Offset { get { return m_Offset; } }
    }

    public class Signal
    {
        private DataBuffer<double> m_DoubleData;
        private DataBuffer<float> m_FloatData;

        public void AssignDataBuffer(DataBuffer<double> buffer, int length)
        {
            m_DoubleData = buffer;
        }

        public void AssignDataBuffer(DataBuffer<float> buffer, int length)
        {
            m_FloatData = buffer;
        }

        public DataBuffer<double> DoubleData { get { return m_DoubleData; } }
        public DataBuffer<float> FloatData { get { return m_FloatData; } }
    }
}
