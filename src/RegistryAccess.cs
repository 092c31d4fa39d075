using System;
using Microsoft.Win32;

namespace Agilent.Physics
{
    /// <summary>
    /// Reads the settings under HKEY_LOCAL_MACHINE\SOFTWARE\SAPhysics.
    /// </summary>
    public class RegistryAccess
    {
        private static readonly RegistryAccess sm_Instance = new RegistryAccess();

        public static RegistryAccess Instance
        {
            get { return sm_Instance; }
        }

        /// <summary>
        /// A missing key or value is false; a non-zero number or "true" is true.
        /// </summary>
        public bool GetBoolSAPhysicsRegistryValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SAPhysics"))
            {
                object value = (key == null) ? null : key.GetValue(name);
                if (value == null)
                {
                    return false;
                }
                long number;
                if (long.TryParse(value.ToString(), out number))
                {
                    return number != 0;
                }
                return String.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
