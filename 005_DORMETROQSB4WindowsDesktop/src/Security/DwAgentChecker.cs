/*
 * Detects whether DW Agent is installed by reading the display names under the machine-wide
 * uninstall registry keys. The first entry whose name matches ends the search. The matching
 * entry's full registry path comes back through the out parameter, so a caller can say where it
 * was found.
 */
using Microsoft.Win32;

namespace DORMETRO.QSB4WindowsDesktop.Security
{
    public static class DwAgentChecker
    {
        /// <summary>
        /// On 64-bit Windows, entries of 32-bit programs are kept under WOW6432Node, so both keys
        /// are read.
        /// </summary>
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// Looks through the machine's uninstall entries for DW Agent.
        /// </summary>
        /// <param name="uninstallRegKey">The registry key of the entry found, else null</param>
        public static bool IsInstalled(out string uninstallRegKey)
        {
            foreach (var keyName in UninstallKeys)
            {
                using (var uninstall = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    // A key that does not exist on this machine opens as null and is skipped.
                    if (uninstall == null)
                    {
                        continue;
                    }

                    foreach (var entryName in uninstall.GetSubKeyNames())
                    {
                        using (var entry = uninstall.OpenSubKey(entryName))
                        {
                            var displayName = entry?.GetValue("DisplayName") as string;
                            // Removing spaces first lets both "DW Agent" and "DWAgent" match, in
                            // any case and anywhere in the name.
                            if (displayName != null && displayName.Replace(" ", string.Empty).IndexOf("DWAgent", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // Name is the full path, beginning with HKEY_LOCAL_MACHINE.
                                uninstallRegKey = entry.Name;
                                return true;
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
