/*
 * A card with a text box and two radio buttons that switch between download-by-name mode
 * (radioButton1) and search mode (radioButton2). While the box is empty and unfocused, it shows a
 * placeholder for the current mode, and that placeholder counts as no input. The search button or
 * the Enter key calls ActivateSearch. Unless the limited-mode quota blocks it, ActivateSearch
 * counts one by-name download, raises OnSearch and clears the box. Delete clears the SearchShown
 * flag, removes the card and raises OnDelete.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GUI
{
    /// <summary>
    /// Interaction logic for SearchTaskControl.xaml
    /// </summary>
    public partial class SearchTaskControl : UserControl
    {
        #region Variables
        /// <summary>
        /// The collection that holds this card; RemoveWindowFromParentContainer removes the card
        /// from it.
        /// </summary>
        UIElementCollection parentContainer;
        /// <summary>
        /// Backing delegates behind the explicit OnSearch and OnDelete event accessors further
        /// down.
        /// </summary>
        SearchEventHandler onSearch;
        EventHandler onDelete;
        #endregion

        #region Constructor
        public SearchTaskControl(UIElementCollection parentContainer)
        {
            InitializeComponent();
            LanguageManager.Instance.SetLanguage(this.Resources);
            this.parentContainer = parentContainer;
            // These handlers change the button caption, the tooltip and the placeholder when the
            // mode changes.
            this.radioButton1.Checked += new System.Windows.RoutedEventHandler(radioButton1_Checked);
            this.radioButton2.Checked += new System.Windows.RoutedEventHandler(radioButton2_Checked);
            // The box starts with the download placeholder; GetPlaceHolder matches it only while
            // radioButton1 is checked.
            this.queryTextBox.Text = FindResource("Download_by_video_name_place_holder").ToString();
            this.queryTextBox.GotFocus += QueryTextBoxGotFocus;
            this.queryTextBox.LostFocus += QueryTextBoxLostFocus;
        }
        #endregion

        public void QueryTextBoxGotFocus(object sender, System.EventArgs e)
        {

            // Clears the box only when it shows exactly the current mode's placeholder, so typed
            // text is kept.
            if (queryTextBox.Text == GetPlaceHolder())
            {
                queryTextBox.Text = "";
            }

        }

        public void QueryTextBoxLostFocus(object sender, System.EventArgs e)
        {

            // Only a fully empty box gets the placeholder back; whitespace counts as input and
            // stays.
            if (queryTextBox.Text == "")
                queryTextBox.Text = GetPlaceHolder();
        }

        private string GetPlaceHolder()
        {
            // IsChecked is a nullable bool, so a null value counts as unchecked and gives the
            // search placeholder.
            if (radioButton1.IsChecked == true)
            {
                return FindResource("Download_by_video_name_place_holder").ToString();
            }
            else
            {
                return FindResource("Search_by_video_name_place_holder").ToString();
            }
        }

        #region Events
        /// <summary>
        /// Called when the mouse is over the control.
        /// Changes the background to the mouse over state.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // Same nine-piece frame as the other task cards: each piece is set to its "-mo" hover
            // image.
            leftTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundlefttop-mo.png", System.UriKind.Relative));
            leftCenter.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundleft-mo.png", System.UriKind.Relative));
            leftBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundleftbottom-mo.png", System.UriKind.Relative));

            rightTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundrighttop-mo.png", System.UriKind.Relative));
            rightCenter.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundright-mo.png", System.UriKind.Relative));
            rightBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundrightbottom-mo.png", System.UriKind.Relative));

            centerTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddletop-mo.png", System.UriKind.Relative));
            centerMiddle.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddle-mo.png", System.UriKind.Relative));
            centerBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddlebottom-mo.png", System.UriKind.Relative));
        }

        /// <summary>
        /// Called when the mouse is leaving the control.
        /// Changes the back ground to normal state.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // Restores the normal images; this list must match MouseEnter piece for piece.
            leftTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundlefttop.png", System.UriKind.Relative));
            leftCenter.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundleft.png", System.UriKind.Relative));
            leftBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundleftbottom.png", System.UriKind.Relative));

            rightTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundrighttop.png", System.UriKind.Relative));
            rightCenter.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundright.png", System.UriKind.Relative));
            rightBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundrightbottom.png", System.UriKind.Relative));

            centerTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddletop.png", System.UriKind.Relative));
            centerMiddle.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddle.png", System.UriKind.Relative));
            centerBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new System.Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddlebottom.png", System.UriKind.Relative));
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The card is removed before OnDelete is raised, so handlers already see it gone.
            RemoveWindowFromParentContainer();
            if (onDelete != null)
            {
                onDelete(this, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// Removes itself from the parent container
        /// </summary>
        private void RemoveWindowFromParentContainer()
        {
            // The SearchShown flag is cleared every time the card removes itself, before the
            // removal.
            Configuration.ConfigurationManager.Instance.SearchShown = false;
            parentContainer.Remove(this);

        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            ActivateSearch();
        }

        private void ActivateSearch()
        {
            // In limited mode, a counter above 2 blocks the search. For example, if only this
            // method raises the counter, starting from 0, searches pass at 0, 1 and 2, and the
            // next attempt is refused once the counter reaches 3.
            if (Configuration.GlobalConfiguration.Instance.Limited &&
           Configuration.GlobalConfiguration.Instance.TotalDownloadsByName > 2)
            {
                ((MainWindow)MainWindow.win).ShowError(Messages.Messages.ByName);
                return;
            }
            else
            {


                // Needs a subscriber, non-empty text and text other than the current placeholder;
                // otherwise nothing happens and the counter stays the same.
                if (onSearch != null && queryTextBox.Text != "" && queryTextBox.Text != GetPlaceHolder())

                {
                    // Incremented before the event is raised, so the attempt counts even if a
                    // handler throws.
                    Configuration.GlobalConfiguration.Instance.TotalDownloadsByName++;
                    // ShowResults is true only in search mode (radioButton2); download mode passes
                    // false.
                    onSearch(this, new SearchEventArgs(queryTextBox.Text, radioButton2.IsChecked == true));
                    // The box keeps focus, so the placeholder only comes back when focus leaves
                    // the empty box.
                    queryTextBox.Text = "";
                }
            }
        }
        #endregion
        /// <summary>
        /// Explicit accessors that combine subscribers into the private onSearch delegate read by
        /// ActivateSearch.
        /// </summary>
        public event SearchEventHandler OnSearch
        {
            add
            {
                onSearch += value;
            }

            remove
            {
                onSearch -= value;
            }
        }

        /// <summary>
        /// Subscribers are combined into onDelete, which DeleteButton_Click raises after the card
        /// is removed.
        /// </summary>
        public event EventHandler OnDelete
        {
            add
            {
                onDelete += value;
            }

            remove
            {
                onDelete -= value;
            }
        }

        private void queryTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Key.Return and Key.Enter are the same value, so the main Enter key triggers the
            // search.
            if (e.Key == Key.Return)
            {
                ActivateSearch();
            }
        }

        private void radioButton1_Checked(object sender, RoutedEventArgs e)
        {
            Search.Content = FindResource("Download").ToString();
            this.btnHelp.ToolTip = FindResource("DownloadByNameHelp").ToString();


            // Swaps the placeholder only when the box shows the other mode's placeholder, so typed
            // text survives a mode change.
            if (queryTextBox.Text == FindResource("Search_by_video_name_place_holder").ToString())
            {
                queryTextBox.Text = FindResource("Download_by_video_name_place_holder").ToString();
            }
        }

        private void radioButton2_Checked(object sender, RoutedEventArgs e)
        {
            // Mirrors radioButton1_Checked for search mode: sets the caption and tooltip, then
            // swaps the download placeholder for the search one.
            Search.Content = FindResource("Search").ToString();
             this.btnHelp.ToolTip = FindResource("SearchByNameHelp").ToString();

            if (queryTextBox.Text == FindResource("Download_by_video_name_place_holder").ToString())
            {
                queryTextBox.Text = FindResource("Search_by_video_name_place_holder").ToString();
            }
        }
    }
}
