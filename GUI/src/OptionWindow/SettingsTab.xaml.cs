/*
 * Edits the proxy settings: use of the system default proxy, a custom proxy address and port, and
 * optional proxy credentials that CredentialManager keeps under the "Proxy" key. Init copies the
 * stored values into the controls. The checkbox handlers keep the default-proxy and custom-proxy
 * boxes mutually exclusive and enable the fields that apply. SaveNeeded compares the controls with
 * the stored values, and SaveChanges writes them, saves the configuration and then calls
 * ProxyUtils.SetProxy.
 */
namespace GUI.OptionWindow
{
    #region using

    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;

    using AuthenticationManager;

    using Configuration;

    using Parser;
    using Parser.Tasks;

    #endregion

    /// <summary>
    /// Interaction logic for ConnectionsTab.xaml
    /// </summary>
    public partial class ConnectionsTab : UserControl, IComponentConnector, OptionScreenTab
    {
        #region Constructors and Destructors

        public ConnectionsTab()
        {
            this.InitializeComponent();
            this.Init();
        }

        #endregion

        #region Public Methods and Operators

        public bool SaveNeeded()
        {
            // Init shows a stored port of 0 as an empty box, so it is compared as "" here.
            string port = ConfigurationManager.Instance.ProxyPort.ToString();
            if (port == "0")
            {
                port = "";
            }

            // Any difference in the two proxy flags, the address or the port falls through to
            // return true.
            if (ConfigurationManager.Instance.UseProxy == this.checkBox1.IsChecked)
            {
                if (ConfigurationManager.Instance.UseDefaultProxy == this.checkBox3.IsChecked)
                {
                    if (!(ConfigurationManager.Instance.ProxyIP != this.LimitTextBox.Text) && !(port != this.portTextBox.Text))
                    {
                        if (CredentialManager.Instance.GetCredential("Proxy").Key != this.UserNameTextBox.Text)
                        {
                            return true;
                        }

                        if (CredentialManager.Instance.GetCredential("Proxy").Value != this.Passwordbox.Password)
                        {
                            return true;
                        }

                        // Credentials are stored (non-empty user name), so leaving the credentials
                        // box unticked would clear them on save, which counts as a change.
                        if (CredentialManager.Instance.GetCredential("Proxy").Key != "")
                        {
                            return this.checkBox4.IsChecked == false;
                        }

                        return false;
                    }
                }
            }

            return true;
        }

        public void SaveChanges()
        {
            ConfigurationManager.Instance.UseDefaultProxy = this.checkBox3.IsChecked == true;
            ConfigurationManager.Instance.UseProxy = this.checkBox1.IsChecked == true;
            ConfigurationManager.Instance.ProxyIP = this.LimitTextBox.Text;
            // Empty text stores 0, the value Init treats as no port; int.Parse relies on
            // portTextBox_TextChanged having left only digits within the port range.
            ConfigurationManager.Instance.ProxyPort = this.portTextBox.Text != "" ? int.Parse(this.portTextBox.Text) : 0;

            if (this.checkBox4.IsChecked == true)
            {
                CredentialManager.Instance.AddCredential(this.UserNameTextBox.Text, this.Passwordbox.Password, "Proxy");
            }
            else
            {
                // An empty user name is what Init and SaveNeeded treat as no stored credentials.
                CredentialManager.Instance.AddCredential("", "", "Proxy");
            }
            ConfigurationManager.Instance.Save();

            ProxyUtils.SetProxy();
        }

        #endregion

        #region Methods

        private void Init()
        {
            this.checkBox3.IsChecked = ConfigurationManager.Instance.UseDefaultProxy;
            // The custom-proxy box is ticked only when a proxy is enabled and the default proxy is
            // not.
            this.checkBox1.IsChecked = !ConfigurationManager.Instance.UseDefaultProxy && ConfigurationManager.Instance.UseProxy;
            this.LimitTextBox.Text = ConfigurationManager.Instance.ProxyIP;
            if (ConfigurationManager.Instance.ProxyPort != 0)
            {
                this.portTextBox.Text = ConfigurationManager.Instance.ProxyPort.ToString();
            }

            KeyValuePair<string, string> credential = CredentialManager.Instance.GetCredential("Proxy");
            // An empty user name means no stored credentials, so the credentials box and fields
            // keep their XAML defaults.
            if (credential.Key != "")
            {
                this.checkBox4.IsChecked = true;
                this.UserNameTextBox.Text = credential.Key;
                this.Passwordbox.Password = credential.Value;
            }
        }

        /// <summary>
        /// Ticking the custom proxy unticks the default proxy and enables the address, the port and
        /// the credentials box; the user name and password fields follow the credentials box.
        /// </summary>
        private void checkBox1_Checked(object sender, RoutedEventArgs e)
        {
            this.checkBox3.IsChecked = false;
            this.LimitTextBox.IsEnabled = true;
            this.portTextBox.IsEnabled = true;
            this.checkBox4.IsEnabled = true;
            this.Passwordbox.IsEnabled = this.checkBox4.IsChecked == true;
            this.UserNameTextBox.IsEnabled = this.checkBox4.IsChecked == true;
        }

        private void checkBox1_Unchecked(object sender, RoutedEventArgs e)
        {
            this.LimitTextBox.IsEnabled = false;
            this.portTextBox.IsEnabled = false;
            this.UserNameTextBox.IsEnabled = false;
            this.Passwordbox.IsEnabled = false;
            this.checkBox4.IsEnabled = false;
        }

        private void checkBox2_Checked(object sender, RoutedEventArgs e)
        {
            this.Passwordbox.IsEnabled = true;
            this.UserNameTextBox.IsEnabled = true;
        }

        private void checkBox2_Unchecked(object sender, RoutedEventArgs e)
        {
            this.Passwordbox.IsEnabled = false;
            this.UserNameTextBox.IsEnabled = false;
        }

        /// <summary>
        /// Keeps the two proxy modes exclusive; checkBox1_Checked does the reverse.
        /// </summary>
        private void checkBox3_Checked(object sender, RoutedEventArgs e)
        {
            this.checkBox1.IsChecked = false;
        }

        private void portTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Marks each key outside the top-row and keypad digits as handled, so it does not
            // reach the box.
            if ((e.Key < Key.D0 || e.Key > Key.D9) && (e.Key < Key.NumPad0 || e.Key > Key.NumPad9))
            {
                e.Handled = true;
            }
        }

        private void portTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.portTextBox.Text = Utils.RemoveAllButNumbers(this.portTextBox.Text);
            // Clamps to IPEndPoint.MaxPort (65535). For example, "70000" becomes "65535", and a
            // digit string too long for int fails TryParse and is clamped the same way.
            if (this.portTextBox.Text != "" && (!int.TryParse(this.portTextBox.Text, out int port) || port > System.Net.IPEndPoint.MaxPort))
            {
                this.portTextBox.Text = System.Net.IPEndPoint.MaxPort.ToString();
            }
        }

        #endregion
    }
}
