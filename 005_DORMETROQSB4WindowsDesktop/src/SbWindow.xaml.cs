/*
 * Hosts one web page or PDF in a WebView2 control inside a WPF window that the user cannot close
 * through the window's own controls. The constructor creates the control and starts initialization
 * without waiting for it; that work waits for the shared setup keyed by this window's data folder,
 * then wires event handlers and navigates. A Win32 message hook grays the Close menu item and
 * swallows WM_CLOSE until AllowClose is set, which the public Close method does. Activation,
 * deactivation and web-view focus update IsSbWindowFocused and then ask the application to
 * re-evaluate its timers. Each completed navigation registers a script-callable host object, and
 * successful ones are also reported.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

using DORMETRO.QSB4WindowsDesktop.Layout;
using DORMETRO.QSB4WindowsDesktop.Logging;
using DORMETRO.QSB4WindowsDesktop.Reporting;
using DORMETRO.QSB4WindowsDesktop.SbApi;

namespace DORMETRO.QSB4WindowsDesktop
{
    public partial class SbWindow : Window
    {
        /// <summary>
        /// Created in code and added to the grid. Its CoreWebView2 stays null until InitializeAsync
        /// completes, which is why Close uses the null-conditional call.
        /// </summary>
        private readonly WebView2 _webViewWindowInstance;

        /// <summary>
        /// The hook sets this to true when a minimize command arrives and stores the window
        /// position in the next two fields. StateChanged sets it back to false once the window is
        /// actually minimized.
        /// </summary>
        internal bool Minimizing;
        internal double PreferredMinimizeLeft;
        internal double PreferredMinimizeTop;

        /// <summary>
        /// One browser profile folder per window id under roaming AppData, so id 3 gives "...\QSB3"
        /// and windows keep separate browser data.
        /// </summary>
        internal readonly string UserDataFolder;
        internal readonly int WindowId;
        internal readonly Uri Uri;
        internal bool IsSbWindowFocused;
        internal readonly bool IsPdf;

        /// <summary>
        /// While this is false, the message hook grays the system-menu Close item and marks
        /// WM_CLOSE as handled.
        /// </summary>
        public bool AllowClose { get; set; }

        private Log Log => Log.ForSource($"SbWindow{WindowId}");

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIdEnableItem, uint uEnable);

        public SbWindow(int windowId, Uri uri)
        {
            Log.LogInfo($"Application window {windowId} initialization starting");

            WindowId = windowId;
            Uri = uri;
            IsSbWindowFocused = true;
            // A URL path ending in .pdf, in any letter case, marks this window as a PDF viewer and
            // records on the application that a PDF was opened.
            if (uri.AbsolutePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                IsPdf = true;
                QmsbApplication.Instance.hadPdfOpen = true;
            }

            UserDataFolder = $"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\QSB{windowId}";

            InitializeComponent();

            _webViewWindowInstance = new WebView2();
            SbWindowGrid.Children.Add(_webViewWindowInstance);

            // Not awaited, because the method is async void. The constructor returns before the
            // web view is ready.
            InitializeWindowAsync(windowId);

        }

        /// <summary>
        /// Hides Window.Close, so only calls made through an SbWindow reference reach it.
        /// AllowClose is set first so the hook lets WM_CLOSE through. The finally block runs the
        /// base close even if stopping or clearing data throws.
        /// </summary>
        public new async void Close()
        {
            AllowClose = true;

            try
            {
                _webViewWindowInstance.CoreWebView2?.Stop();

                QmsbApplication.Instance.Popups.Remove(this);
                await QmsbApplication.ClearBrowserDataAsync(_webViewWindowInstance.CoreWebView2);
            }
            finally
            {
                base.Close();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            QmsbApplication.Instance.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle);
        }


        private async void InitializeWindowAsync(int windowId)
        {

            // Must finish before the handlers are wired and Navigate runs, because CoreWebView2 is
            // null until then.
            await QmsbApplication.Instance.InitializeAsync(_webViewWindowInstance, UserDataFolder, WindowId);

            InitializeWindowEventHandlers();
            _webViewWindowInstance.CoreWebView2.Navigate(Uri.AbsoluteUri);

            Log.LogInfo($"Application window {windowId} initialized");
        }

        private void InitializeWindowEventHandlers()
        {
            _webViewWindowInstance.NavigationCompleted += Browser_NavigationCompleted;
            _webViewWindowInstance.GotFocus += Browser_GotFocus;
            Activated += SbWindow_Activated;
            Deactivated += SbWindow_Deactivated;
            PreviewKeyDown += SbWindow_PreviewKeyDown;
            StateChanged += SbWindow_StateChanged;
            Closing += SbWindow_Closing;
        }

        /// <summary>
        /// The hook can only be attached once the native window handle exists, which is why this
        /// runs here and not in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = PresentationSource.FromVisual(this) as HwndSource;
            source?.AddHook(HwndSourceHook);
        }

        /// <summary>
        /// Swallows keys while either Windows key is down, then re-activates the window. It also
        /// swallows F5 and Ctrl+S or Ctrl+P. The checks are independent, so one event can match
        /// several of them.
        /// </summary>
        private void SbWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LWin || e.Key == Key.RWin || Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin))
            {
                e.Handled = true;
                Activate();
                Focus();
            }

            if (e.Key == Key.F5 || Keyboard.IsKeyDown(Key.F5))
            {
                e.Handled = true;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (Keyboard.IsKeyDown(Key.S) || Keyboard.IsKeyDown(Key.P))
                {
                    e.Handled = true;
                }
            }

        }

        private void SbWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                Minimizing = false;
            }
        }

        /// <summary>
        /// Does not cancel the close; blocking happens in the message hook.
        /// </summary>
        private void SbWindow_Closing(object sender, CancelEventArgs e)
        {
            QmsbApplication.Instance.OnClosing(_webViewWindowInstance.CoreWebView2);
            QmsbApplication.Instance.Popups.Remove(this);
        }

        private void SbWindow_Activated(object sender, EventArgs e)
        {
            Log.LogInfo($"Sb Window {WindowId} activated - IsPdf: {IsPdf}, Url: {Uri}. Resetting Timers if enabled.");
            IsSbWindowFocused = true;
            QmsbApplication.Instance.SetTimers();
        }

        private void SbWindow_Deactivated(object sender, EventArgs e)
        {
            Log.LogInfo($"Sb Window {WindowId} deactivated - IsPdf: {IsPdf}, Url: {Uri}. Setting Timers if locked down mode enabled.");
            IsSbWindowFocused = false;
            QmsbApplication.Instance.SetTimers();
        }

        private async void Browser_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                var navigatedEvent = CommonEvents.NavigatedToUrl(_webViewWindowInstance.Source.AbsoluteUri, WindowId, null);
                ReportingService.Current.Enqueue(navigatedEvent);
            }

            // Runs after every navigation, including failed ones. It assigns the synchronous
            // host-object proxy to window.external so page scripts can call it directly.
            if (sender is WebView2 webView)
            {
                webView.CoreWebView2.AddHostObjectToScript("external", new SbJavascriptApi(new SecureBrowserApi()));
                const string script = @"window.external = window.chrome.webview.hostObjects.sync.external;";
                await webView.ExecuteScriptAsync(script);
            }
        }

        private void Browser_GotFocus(object sender, RoutedEventArgs e)
        {
            Log.LogInfo($"Sb webview {WindowId} activated. Resetting Timers if enabled.");
            IsSbWindowFocused = true;
            QmsbApplication.Instance.SetTimers();
        }

        private IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WindowProc.WmShowWindow:
                    if (!AllowClose)
                    {
                        DisableCloseControls(hwnd);
                    }

                    break;

                case WindowProc.WmSysCommand:
                    // Windows uses the low four bits of the command value internally, so they are
                    // masked off before comparing.
                    if ((wParam.ToInt32() & 0xFFF0) == WindowProc.ScMinimize)
                    {
                        Minimizing = true;
                        PreferredMinimizeLeft = Left;
                        PreferredMinimizeTop = Top;
                    }

                    break;

                case WindowProc.WmClose:
                    if (!AllowClose)
                    {
                        // Marking the message handled means WPF never processes the close request
                        // while AllowClose is false.
                        handled = true;
                    }

                    break;

                default:
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Only grays the system-menu Close item. If GetSystemMenu returns a zero handle, nothing
        /// is changed.
        /// </summary>
        private static void DisableCloseControls(IntPtr hwnd)
        {
            var systemMenuHandle = GetSystemMenu(hwnd, false);
            if (systemMenuHandle != IntPtr.Zero)
            {
                EnableMenuItem(systemMenuHandle, WindowProc.ScClose, WindowProc.MfGrayed);
            }
        }
    }
}
