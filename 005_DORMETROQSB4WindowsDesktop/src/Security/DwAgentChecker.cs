using Microsoft.Win32;

namespace DORMETRO.QSB4WindowsDesktop.Security
{
    public static class DwAgentChecker
    {
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// Looks through the uninstall entries of the machine and of the user for DW Agent.
        /// </summary>
        /// <param name="uninstallRegKey">The registry key of the entry found, else null</param>
        public static bool IsInstalled(out string uninstallRegKey)
        {
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (var keyName in UninstallKeys)
                {
                    using (var uninstall = root.OpenSubKey(keyName))
                    {
                        if (uninstall == null)
                        {
                            continue;
                        }

                        foreach (var entryName in uninstall.GetSubKeyNames())
                        {
                            using (var entry = uninstall.OpenSubKey(entryName))
                            {
                                var displayName = entry?.GetValue("DisplayName") as string;
                                if (displayName != null && displayName.Replace(" ", string.Empty).IndexOf("DWAgent", System.StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    uninstallRegKey = entry.Name;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            uninstallRegKey = null;
            return false;
        }
    }
}
