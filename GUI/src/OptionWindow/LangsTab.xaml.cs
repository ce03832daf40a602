/*
 * Lets the user choose the interface language. The constructor selects the combo box item whose
 * Tag matches the stored language, and the selection handler keeps the chosen Tag in lang.
 * SaveNeeded and SaveChanges then compare and store that value.
 */
namespace GUI.OptionWindow
{
    #region using

    using System.CodeDom.Compiler;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    using Configuration;

    #endregion

    /// <summary>
    /// Interaction logic for LangsTab.xaml
    /// </summary>
    public partial class LangsTab : UserControl, IComponentConnector, OptionScreenTab
    {
        #region Fields

        /// <summary>
        /// Holds the Tag of the selected language item. It starts as the stored language, so
        /// SaveNeeded reports no change until the selection differs.
        /// </summary>
        private string lang = "";

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LangsTab"/> class.
        /// </summary>
        public LangsTab()
        {
            this.InitializeComponent();
            this.lang = ConfigurationManager.Instance.Language;
            // The loop has no break, so if several items share the tag, the last one ends up
            // selected.
            foreach (ComboBoxItem cbi in this.comboBox1.Items)
            {
                if ((string)cbi.Tag == this.lang)
                {
                    this.comboBox1.SelectedItem = cbi;
                }
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The save needed.
        /// </summary>
        /// <returns>
        /// The save needed.
        /// </returns>
        public bool SaveNeeded()
        {
            return this.lang != ConfigurationManager.Instance.Language;
        }

        /// <summary>
        /// The save changes.
        /// </summary>
        public void SaveChanges()
        {
            ConfigurationManager.Instance.Language = this.lang;
            ConfigurationManager.Instance.Save();
        }

        #endregion

        #region Methods

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.lang = (string)((ComboBoxItem)this.comboBox1.SelectedItem).Tag;
        }

        #endregion
    }
}
