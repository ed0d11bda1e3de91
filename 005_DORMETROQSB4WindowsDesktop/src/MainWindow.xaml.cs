/*
 * Hosts the browser control in the main window and ties its life to QmsbApplication. On load it
 * protects the window's display, prepares the browser, opens the launch link and starts the
 * periodic checks, in that order. Activation changes restart the timers, and a close is let
 * through only once the application is shutting down.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

namespace DORMETRO.QSB4WindowsDesktop
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // Registers this window with the application object before Loaded runs.
            QmsbApplication.Instance.MainWindow = this;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var qmsbApplication = QmsbApplication.Instance;
            // The native handle exists once the window is loaded, which is why display affinity is
            // set here rather than in the constructor.
            qmsbApplication.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle);

            var userDataFolder = $"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\\QSB0";
            await qmsbApplication.InitializeAsync(Browser, userDataFolder);
            // CoreWebView2 is used only after InitializeAsync has been awaited, so navigation
            // waits until the browser is ready.
            Browser.CoreWebView2.Navigate(qmsbApplication.LaunchUri.Uri.AbsoluteUri);

            qmsbApplication.SetProcessBlackListCheckTimer();
            qmsbApplication.SetDisplayAffinityCheckTimer();
        }

        private void Window_ActivationChanged(object sender, EventArgs e)
        {
            QmsbApplication.Instance.SetTimers();
        }

        /// <summary>
        /// The user closes the program only through the exit confirmation.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (QmsbApplication.Instance.IsShuttingDown)
            {
                return;
            }

            // Any other close, from the title bar or the system, is cancelled and left to the exit
            // confirmation.
            e.Cancel = true;
            QmsbApplication.Instance.ExitWithConfirmation();
        }
    }
}
