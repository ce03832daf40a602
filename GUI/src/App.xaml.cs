using System.Windows;

namespace GUI
{
    /// <summary>
    /// Starts the program's window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Building MainWindow loads the settings, language and remote configuration.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            new MainWindow().Show();
        }
    }
}
