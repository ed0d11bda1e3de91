using System;
using System.Runtime.InteropServices;

namespace DORMETRO.QSB4WindowsDesktop.Utils
{
    public static class Monitors
    {
        private const uint SdcTopologyClone = 0x00000002;
        private const uint SdcApply = 0x00000080;

        [DllImport("user32.dll")]
        private static extern int SetDisplayConfig(uint numPathArrayElements, IntPtr pathArray, uint numModeInfoArrayElements, IntPtr modeInfoArray, uint flags);

        /// <summary>
        /// Sets the Windows display topology to clone, so every monitor shows the same picture.
        /// </summary>
        public static void CloneDisplays()
        {
            SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, SdcTopologyClone | SdcApply);
        }
    }
}
