using System.Windows;
using Parser.Tasks;

namespace GUI.OptionWindow
{
    /// <summary>
    /// The options: general, connections and language tabs.
    /// </summary>
    public partial class OptionsWindow : Window
    {
        public OptionsWindow(TasksManager tasksManager)
        {
            InitializeComponent();
            LanguageManager.Instance.SetLanguage(this.Resources);
            // GeneralTab uses the manager to refresh queue sizes after a limit grows.
            this.generalTab.SetTasksManager(tasksManager);
        }

        /// <summary>
        /// Saves every tab whose settings were changed.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Each tab saves only if it reports changes. The window closes either way.
            foreach (OptionScreenTab tab in new OptionScreenTab[] { this.generalTab, this.connectionsTab, this.langsTab })
            {
                if (tab.SaveNeeded())
                {
                    tab.SaveChanges();
                }
            }

            this.Close();
        }
    }
}
