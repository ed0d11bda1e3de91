using System;
using DORMETRO.QSB4WindowsDesktop.Logging;

namespace DORMETRO.QSB4WindowsDesktop.Utils
{
    public static class QmsClipboard
    {
        /// <summary>
        /// Empties the clipboard, so nothing copied during the session is left behind.
        /// </summary>
        public static void Clear(Log log)
        {
            try
            {
                System.Windows.Clipboard.Clear();
            }
            catch (Exception ex)
            {
                log.LogError("Clearing the clipboard failed", ex);
            }
        }
    }
}
