namespace Agilent.Physics
{
    public interface IVersion
    {
    }

    /// <summary>
    /// The version of the assembly that an assembly-qualified type name names.
    /// </summary>
    public class Version : IVersion
    {
        private string m_Version;

        /// <summary>
        /// Keeps the Version= part of the name. The last one is taken, because the arguments of a
        /// generic type come before the type's own assembly.
        /// </summary>
        public Version(string assemblyQualifiedName)
        {
            const string key = "Version=";
            int start = assemblyQualifiedName.LastIndexOf(key) + key.Length;
            int end = assemblyQualifiedName.IndexOf(',', start);
            m_Version = (end < 0) ? assemblyQualifiedName.Substring(start) : assemblyQualifiedName.Substring(start, end - start);
        }

        public override string ToString()
        {
            return m_Version;
        }
    }
}
