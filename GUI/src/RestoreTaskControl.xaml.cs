/*
 * A card that sits in a parent element collection and offers two actions for a restorable
 * download. Delete removes the card and asks the TasksManager to save all tasks. Download removes
 * the card and raises OnRestore, leaving the real work to the subscriber. Mouse enter and leave
 * swap nine background image pieces between hover and normal versions. The constructor applies
 * language resources before it reads the message text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Parser.Tasks;

namespace GUI
{
    /// <summary>
    /// Interaction logic for RestoreTaskControl.xaml
    /// </summary>
    public partial class RestoreTaskControl : UserControl
    {
        #region Variables
		#region Variables
		/// <summary>
		/// The collection the card was added to; the card removes itself from this collection, so
		/// it must be the one that actually holds the card.
		/// </summary>
		UIElementCollection parentContainer;
		/// <summary>
		/// Used only by the delete path, to save tasks after the card is gone.
		/// </summary>
		TasksManager tasksManager;
		
		#endregion

        /// <summary>
        /// Raised with empty EventArgs after the card has left its parent; with no subscriber, the
        /// download button only removes the card.
        /// </summary>
        public event EventHandler OnRestore;
        #endregion

        #region Constructor
        public RestoreTaskControl(UIElementCollection parentContainer, TasksManager manager)
		{
			InitializeComponent();
            // Must run before FindResource below so that the message is read in the current
            // language.
            LanguageManager.Instance.SetLanguage(this.Resources);

            // Replaces the fixed application name in the resource text with MainWindow.AppName.
            this.message.Text = this.FindResource("Restore_Download_Message").ToString().Replace("YouTube By Click", MainWindow.AppName);

            this.parentContainer = parentContainer;
            this.tasksManager = manager;

            try
            {
                // Any failure to load the image from getRestoredPath is swallowed, and the image
                // stays empty.
                imgSource.Source = new System.Windows.Media.Imaging.BitmapImage(MainWindow.getRestoredPath());
            }
            catch { }

        }
        #endregion

        #region Events
        /// <summary>
        /// Called when the mouse is over the control.
        /// Changes the background to the mouse over state.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            // Nine images form a stretchable frame: four corners, four edges and the centre. Each
            // gets its "-mo" hover version from the GUI assembly's resources.
            leftTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundlefttop-mo.png", UriKind.Relative));
            leftCenter.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundleft-mo.png", UriKind.Relative));
            leftBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundleftbottom-mo.png", UriKind.Relative));

            rightTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundrighttop-mo.png", UriKind.Relative));
            rightCenter.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundright-mo.png", UriKind.Relative));
            rightBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundrightbottom-mo.png", UriKind.Relative));

            centerTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddletop-mo.png", UriKind.Relative));
            centerMiddle.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddle-mo.png", UriKind.Relative));
            centerBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddlebottom-mo.png", UriKind.Relative));
        }

        /// <summary>
        /// Called when the mouse is leaving the control.
        /// Changes the back ground to normal state.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // Restores the same nine pieces to their normal files; this list must match
            // MouseEnter, or a piece would keep the hover look.
            leftTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundlefttop.png", UriKind.Relative));
            leftCenter.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundleft.png", UriKind.Relative));
            leftBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundleftbottom.png", UriKind.Relative));

            rightTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundrighttop.png", UriKind.Relative));
            rightCenter.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundright.png", UriKind.Relative));
            rightBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundrightbottom.png", UriKind.Relative));

            centerTop.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddletop.png", UriKind.Relative));
            centerMiddle.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddle.png", UriKind.Relative));
            centerBottom.Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri(@"/GUI;component/Images/TaskControl/background/backgroundmiddlebottom.png", UriKind.Relative));
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The card is removed first, then all tasks are saved through the manager.
            RemoveWindowFromParentContainer();
            tasksManager.SaveAllTasks(true);
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {

            // Removal happens before OnRestore is raised, so handlers already see the list without
            // this card.
            RemoveWindowFromParentContainer();
            StartDownload();

        }
        #endregion

        #region Private methods

        /// <summary>
        /// Removes itself from the parent container
        /// </summary>
		private void RemoveWindowFromParentContainer()
		{
			parentContainer.Remove(this);
			
		}

        /// <summary>
        /// Makes the task download the URL
        /// </summary>
        private void StartDownload()
        {
            // With no subscriber, this does nothing.
            if (OnRestore != null)
            {
                OnRestore(this, new EventArgs());
            }
        }
        #endregion
    }
}
