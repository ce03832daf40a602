using System.Windows;

namespace GUI.Messages
{
    /// <summary>
    /// The program's message box.
    /// </summary>
    public partial class NiceMessageBox : Window
    {
        /// <summary>
        /// Loads this window's localized strings, which SetErrorProxy looks up with FindResource.
        /// </summary>
        public NiceMessageBox()
        {
            InitializeComponent();
            LanguageManager.Instance.SetLanguage(this.Resources);
        }

        /// <summary>
        /// Shows the given title and text.
        /// </summary>
        public void SetMessage(string title, string text)
        {
            this.Title = title;
            this.messageText.Text = text;
        }

        /// <summary>
        /// Tells that the proxy of the options cannot be used.
        /// </summary>
        public void SetErrorProxy()
        {
            // Both strings come from the resources loaded in the constructor.
            this.SetMessage(this.FindResource("Error").ToString(), this.FindResource("Proxy_error").ToString());
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
