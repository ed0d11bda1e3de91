using System.Windows;

namespace DORMETRO.QSB4WindowsDesktop
{
    public partial class App : Application
    {
        /// <summary>
        /// Started with the launch link as its first argument; a link in the program's own protocol
        /// locks the program down.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length == 0)
            {
                Shutdown();
                return;
            }

            var qmsbApplication = QmsbApplication.Instance;
            qmsbApplication.LaunchUri = new QmsbUri(e.Args[0]);
            QmsbApplication.IsLockedDown = qmsbApplication.LaunchUri.ActivationKind == ActivationKind.Protocol;

            if (!qmsbApplication.ProcessBlackListCheck(true))
            {
                return;
            }

            new MainWindow().Show();
        }
    }
}
