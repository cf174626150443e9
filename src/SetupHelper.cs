/*
 * OM counts as installed when its Install key exists under HKEY_LOCAL_MACHINE, looked up under
 * Wow6432Node in a 64-bit process.
 */
using LANRITOR.Common;
using Microsoft.Win32;

namespace Midalin.MW.Install.Business
{
    public static class SetupHelper
    {
        public static bool IsOMInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Utils.RegistryRedirectionFor64bitMode(Utils.OMInstallKey)))
            {
                return key != null;
            }
        }
    }
}
