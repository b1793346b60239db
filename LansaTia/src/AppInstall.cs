using Microsoft.Win32;

namespace LansaTia
{
    public static partial class App
    {
        private const string IMProviderKey = @"Software\IM Providers\TalriraIMIntegration";

        /// <summary>
        /// Per-user registration: the COM local server class and the IM provider Outlook looks for.
        /// </summary>
        private static void Install()
        {
            LocalServerObject.Register(typeof(IMOfficeIntegration));
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(IMProviderKey))
            {
                key.SetValue("GUID", "{" + IMOfficeIntegration.ClassId + "}");
                key.SetValue("ProcessName", "LansaTia.exe");
            }
        }

        private static void Uninstall()
        {
            LocalServerObject.Unregister(typeof(IMOfficeIntegration));
            Registry.CurrentUser.DeleteSubKeyTree(IMProviderKey, false);
        }

        /// <summary>
        /// Machine-wide part: Teams' IM provider records point at this proxy.
        /// </summary>
        private static void InstallAdmin()
        {
            MsTeams.SetupProxyRegistry();
        }

        private static void UninstallAdmin()
        {
            MsTeams.CleanProxyRegistry();
        }
    }
}
