namespace DORMETRO.QSB4WindowsDesktop.Layout
{
    /// <summary>
    /// Win32 window messages, system commands and menu flags that the windows hook into.
    /// </summary>
    internal static class WindowProc
    {
        public const int WmClose = 0x0010;
        public const int WmShowWindow = 0x0018;
        public const int WmSysCommand = 0x0112;

        public const int ScMinimize = 0xF020;
        public const int ScClose = 0xF060;

        public const int MfGrayed = 0x0001;
    }
}
