using System;
using Microsoft.Win32;

namespace LANRITOR.Common
{
    public static class Utils
    {
        public const string OMInstallKey = "SOFTWARE\\Level Platforms\\Managed Workplace\\Onsite Manager\\Install";

        /// <summary>
        /// Returns the HKEY_LOCAL_MACHINE value as a string, or null when the key or the value is absent.
        /// </summary>
        public static string ReadRegistryValue(string subKey, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                object value = key == null ? null : key.GetValue(name);
                return value == null ? null : value.ToString();
            }
        }

        /// <summary>
        /// The product's keys are those of a 32-bit program, so a 64-bit process finds them under Wow6432Node.
        /// </summary>
        public static string RegistryRedirectionFor64bitMode(string subKey)
        {
            if (Environment.Is64BitProcess && subKey.StartsWith("SOFTWARE\\", StringComparison.OrdinalIgnoreCase))
            {
                return "SOFTWARE\\Wow6432Node\\" + subKey.Substring("SOFTWARE\\".Length);
            }
            return subKey;
        }

        /// <summary>
        /// Returns null when the Install key holds no Version.
        /// </summary>
        public static Version GetInstalledOMProductVersion()
        {
            string version = ReadRegistryValue(RegistryRedirectionFor64bitMode(OMInstallKey), "Version");
            return version == null ? null : new Version(version);
        }
    }
}
