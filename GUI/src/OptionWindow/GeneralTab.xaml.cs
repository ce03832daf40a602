/*
 * Loads the general download, notification, tray, conversion, live-video and FFmpeg language
 * preferences from ConfigurationManager into the tab's controls, and writes them back. The
 * constructor fills each control from the stored settings. SaveNeeded compares the controls with
 * the stored values through the same GetQueueSize, GetConvertQueueSize and GetVideoMode helpers
 * that SaveChanges uses, so both read an edited value the same way. When GlobalConfiguration
 * reports Limited, checkBox5 is not loaded, compared or saved, and ticking it shows a message
 * instead. SetTasksManager has to be called before SaveChanges can raise a queue limit, because
 * that path calls into the stored TasksManager.
 */
namespace GUI.OptionWindow
{
    #region using

    using System;
    using System.CodeDom.Compiler;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    using Configuration;

    using Parser;
    using Parser.Tasks;

    #endregion

    /// <summary>
    /// Interaction logic for GeneralTab.xaml
    /// </summary>
    public partial class GeneralTab : UserControl, IComponentConnector, OptionScreenTab
    {
        #region Fields

        /// <summary>
        /// Set only through SetTasksManager, and read by SaveChanges when a queue limit grows.
        /// </summary>
        private TasksManager tasksManager;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="GeneralTab"/> class.
        /// </summary>
        public GeneralTab()
        {
            this.InitializeComponent();
            LanguageManager.Instance.SetLanguage(this.Resources);
            // Replaces the fixed product name inside the localized tray text with
            // MainWindow.AppName.
            this.textBlock22.Text = this.FindResource("Minimize_button_minimizes_YouTube_by_Click_to_tray").ToString().Replace("YouTube By Click", MainWindow.AppName);

            this.checkBox1.IsChecked = ConfigurationManager.Instance.DownloadStartedBalloon;
            this.checkBox2.IsChecked = ConfigurationManager.Instance.DownloadFinishedBalloon;
            this.checkBox4.IsChecked = ConfigurationManager.Instance.MinimizeToTray;
            this.checkBox3.IsChecked = ConfigurationManager.Instance.RemoveCompleted;
            this.checkBox7.IsChecked = ConfigurationManager.Instance.NeverConvertVideo;
            // The live-video mode is shown on two checkboxes, one per mode, but GetVideoMode reads
            // it back from checkBox8 alone.
            this.checkBox8.IsChecked = ConfigurationManager.Instance.LiveVideoMode == LiveVideoMode.Separated;
            this.checkBox9.IsChecked = ConfigurationManager.Instance.LiveVideoMode == LiveVideoMode.Together;
            // Under the Limited configuration, the MP3 image option keeps its XAML default and is
            // never loaded from settings.
            if (!GlobalConfiguration.Instance.Limited)
            {
                this.checkBox5.IsChecked = ConfigurationManager.Instance.AttachImageToMp3;
            }

            // GetQueueSize returns int.MaxValue when the limit is off, so a box is ticked only
            // when a finite size is stored.
            this.checkBox6.IsChecked = ConfigurationManager.Instance.QueueSize < int.MaxValue;
            this.checkBox10.IsChecked = ConfigurationManager.Instance.ConvertQueueSize < int.MaxValue;
            if (GlobalConfiguration.Instance.Limited)
            {
                // In Limited mode, ticking checkBox5 runs checkBox6_Checked, which unticks it
                // again and shows a message.
                this.checkBox5.Checked += this.checkBox6_Checked;
            }

            if (this.checkBox6.IsChecked == true)
            {
                this.queueTextBox.Text = ConfigurationManager.Instance.QueueSize.ToString();
            }
            else
            {
                // With no stored limit, the box still shows a starting value of 10 (4 for
                // conversions below), which counts only once the user ticks the limit.
                this.queueTextBox.Text = "10";
            }

            this.queueTextBox.IsEnabled = this.checkBox6.IsChecked == true;

            if (this.checkBox10.IsChecked == true)
            {
                this.ConvertqueueTextBox.Text = ConfigurationManager.Instance.ConvertQueueSize.ToString();
            }
            else
            {
                this.ConvertqueueTextBox.Text = "4";
            }

            this.ConvertqueueTextBox.IsEnabled = this.checkBox10.IsChecked == true;

            // Selects the item whose Tag equals the stored preferred language; if no Tag matches,
            // no item is selected.
            foreach (ComboBoxItem cb in this.FFmpegLangscomboBox.Items)
            {
                if (cb.Tag.ToString() == ConfigurationManager.Instance.PreferredLanguage)
                {
                    this.FFmpegLangscomboBox.SelectedItem = cb;
                    break;
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the parent window.
        /// </summary>
        private Window ParentWindow
        {
            // Walks up the logical Parent chain until it reaches the hosting Window;
            // checkBox6_Checked uses it to hide and reshow the options window.
            get
            {
                FrameworkElement parent = this;
                while (!(parent is Window))
                {
                    parent = (FrameworkElement)parent.Parent;
                }

                return (Window)parent;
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
            // Returns false only when every control matches its stored setting. The image option
            // is skipped under Limited. Queue sizes are compared after GetQueueSize normalization,
            // so an unticked limit equals a stored int.MaxValue.
            if (ConfigurationManager.Instance.DownloadStartedBalloon
                == this.checkBox1.IsChecked
                && ConfigurationManager.Instance.DownloadFinishedBalloon
                == this.checkBox2.IsChecked
                && ConfigurationManager.Instance.MinimizeToTray
                == this.checkBox4.IsChecked
                && ConfigurationManager.Instance.RemoveCompleted
                == this.checkBox3.IsChecked
                && ConfigurationManager.Instance.NeverConvertVideo
                == this.checkBox7.IsChecked
                && (GlobalConfiguration.Instance.Limited
                    || ConfigurationManager.Instance.AttachImageToMp3
                    == this.checkBox5.IsChecked)
                && this.GetQueueSize() == ConfigurationManager.Instance.QueueSize
                && this.GetConvertQueueSize() == ConfigurationManager.Instance.ConvertQueueSize
                && ConfigurationManager.Instance.LiveVideoMode == this.GetVideoMode()
                && ConfigurationManager.Instance.PreferredLanguage
                == ((ComboBoxItem)this.FFmpegLangscomboBox.SelectedValue).Tag.ToString())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns Separated when checkBox8 is ticked, otherwise Together, including when neither
        /// box is ticked.
        /// </summary>
        private LiveVideoMode GetVideoMode()
        {
            LiveVideoMode liveVideoType;
            if (this.checkBox8.IsChecked == true)
            {
                liveVideoType = LiveVideoMode.Separated;
            }
            else
            {
                liveVideoType = LiveVideoMode.Together;
            }

            return liveVideoType;
        }


        /// <summary>
        /// The save changes.
        /// </summary>
        public void SaveChanges()
        {
            // Compares against the old limits before they are overwritten below. For example,
            // raising the queue from 3 to 5 sets queueGrew, while lowering it from 5 to 3 does
            // not.
            bool queueGrew = this.GetQueueSize() > ConfigurationManager.Instance.QueueSize;
            bool convertQueueGrew = this.GetConvertQueueSize() > ConfigurationManager.Instance.ConvertQueueSize;

            ConfigurationManager.Instance.DownloadStartedBalloon = this.checkBox1.IsChecked == true;
            ConfigurationManager.Instance.DownloadFinishedBalloon = this.checkBox2.IsChecked == true;
            ConfigurationManager.Instance.MinimizeToTray = this.checkBox4.IsChecked == true;
            ConfigurationManager.Instance.RemoveCompleted = this.checkBox3.IsChecked == true;
            ConfigurationManager.Instance.NeverConvertVideo = this.checkBox7.IsChecked == true;
            if (!GlobalConfiguration.Instance.Limited)
            {
                ConfigurationManager.Instance.AttachImageToMp3 = this.checkBox5.IsChecked == true;
            }

            ConfigurationManager.Instance.QueueSize = this.GetQueueSize();
            ConfigurationManager.Instance.ConvertQueueSize = this.GetConvertQueueSize();
            ConfigurationManager.Instance.LiveVideoMode = this.GetVideoMode();
            ConfigurationManager.Instance.PreferredLanguage = ((ComboBoxItem)this.FFmpegLangscomboBox.SelectedValue).Tag.ToString();
            ConfigurationManager.Instance.Save();

            if (queueGrew || convertQueueGrew)
            {
                // Only a larger limit triggers a refresh; a smaller limit is just stored.
                this.tasksManager.RefreshQueueSize();
            }
        }

        internal void SetTasksManager(TasksManager tasksManager)
        {
            this.tasksManager = tasksManager;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the typed size only when the limit box is ticked and the text parses to a
        /// positive int, otherwise int.MaxValue. For example, ticked with "8" gives 8, while ticked
        /// with "0" or "" gives int.MaxValue, as does any unticked state.
        /// </summary>
        private int GetQueueSize()
        {
            if (this.checkBox6.IsChecked == true && this.queueTextBox.Text != "" && int.TryParse(this.queueTextBox.Text, out int size) && size > 0)
            {
                return size;
            }

            return int.MaxValue;
        }

        /// <summary>
        /// Follows the same rules as GetQueueSize, applied to checkBox10 and the conversion queue
        /// box.
        /// </summary>
        private int GetConvertQueueSize()
        {
            if (this.checkBox10.IsChecked == true && this.ConvertqueueTextBox.Text != "" && int.TryParse(this.ConvertqueueTextBox.Text, out int size) && size > 0)
            {
                return size;
            }

            return int.MaxValue;
        }

        private void checkBox5_Checked(object sender, RoutedEventArgs e)
        {
            this.queueTextBox.IsEnabled = true;
        }

        private void checkBox5_Unchecked(object sender, RoutedEventArgs e)
        {
            this.queueTextBox.IsEnabled = false;
        }

        private void queueTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Strips non-digit characters on every edit, so the text that GetQueueSize parses
            // holds only digits.
            this.queueTextBox.Text = Utils.RemoveAllButNumbers(this.queueTextBox.Text);
        }

        private void checkBox7_Checked(object sender, RoutedEventArgs e)
        {
            this.ConvertqueueTextBox.IsEnabled = true;
        }

        private void checkBox7_Unchecked(object sender, RoutedEventArgs e)
        {
            this.ConvertqueueTextBox.IsEnabled = false;
        }

        private void ConvertqueueTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.ConvertqueueTextBox.Text = Utils.RemoveAllButNumbers(this.ConvertqueueTextBox.Text);
        }

        /// <summary>
        /// In Limited mode the constructor wires this to checkBox5. It unticks checkBox5, hides the
        /// options window, has MainWindow show the Tags message, then makes the window visible
        /// again.
        /// </summary>
        private void checkBox6_Checked(object sender, RoutedEventArgs e)
        {
            if (GlobalConfiguration.Instance.Limited)
            {
                this.checkBox5.IsChecked = false;
                this.ParentWindow.Visibility = Visibility.Hidden;
                ((MainWindow)MainWindow.win).ShowMessage(GUI.Messages.Messages.Tags);
                this.ParentWindow.Visibility = Visibility.Visible;
            }
        }

        #endregion
    }
}
