using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AuthenticationManager;
using Configuration;
using GUI.Messages;
using GUI.OptionWindow;
using Microsoft.Win32;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks;
using Parser.Tasks.Config;

namespace GUI
{
    /// <summary>
    /// The program's window: the link box, search by name, restore of saved downloads and the download list.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Variables
        /// <summary>
        /// Set by each MainWindow constructor, so it holds the last window built.
        /// </summary>
        public static Window win;
        public static readonly string AppName = "YouTube By Click";

        private ParserManager parserManager;
        private TasksManager tasksManager;
        private HashSet<Task> shownTasks = new HashSet<Task>();
        private System.Windows.Forms.NotifyIcon trayIcon;
        private string lastClipboardText = "";
        #endregion

        #region Constructor
        public MainWindow()
        {
            InitializeComponent();
            win = this;
            // Must come before anything calls FindResource, since the texts for every key live in
            // the merged language dictionary.
            LanguageManager.Instance.SetLanguage(this.Resources);

            // Runs before the remote configuration request is started.
            ProxyUtils.SetProxy();
            // Returns at once; License changes later, on the loading thread.
            GlobalConfiguration.Instance.LoadConfigAsync();
            this.parserManager = new ParserManager();
            this.tasksManager = new TasksManager(this.parserManager);
            // PropertyChanged may come from download threads, so rows are added through OnUi.
            this.tasksManager.PropertyChanged += (s, e) => this.OnUi(this.ShowNewTasks);
            this.DataContext = this.tasksManager;

            this.videoQualityBox.ItemsSource = Enum.GetValues(typeof(VideoQuality));
            this.videoQualityBox.SelectedItem = VideoQuality.Q720;
            this.audioQualityBox.ItemsSource = Enum.GetValues(typeof(AudioQuality));
            this.audioQualityBox.SelectedItem = AudioQuality.Q192;
            this.folderTextBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

            this.tasksManager.LoadTasksFromXml(true);
            // The restore control appears only when saved tasks were preloaded.
            if (this.tasksManager.PreLoadCount > 0)
            {
                RestoreTaskControl restoreControl = new RestoreTaskControl(this.topPanel.Children, this.tasksManager);
                restoreControl.OnRestore += this.RestoreControl_OnRestore;
                this.topPanel.Children.Add(restoreControl);
            }

            this.ShowSearch();

            this.trayIcon = new System.Windows.Forms.NotifyIcon { Icon = System.Drawing.SystemIcons.Application, Text = AppName, Visible = true };
            this.trayIcon.Click += this.TrayIcon_Click;
            // A DispatcherTimer ticks on the UI thread, which the Clipboard class needs.
            DispatcherTimer clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            clipboardTimer.Tick += this.ClipboardTimer_Tick;
            clipboardTimer.Start();
        }
        #endregion

        #region Public methods
        /// <summary>
        /// The image RestoreTaskControl shows.
        /// </summary>
        public static Uri getRestoredPath()
        {
            return new Uri("/GUI;component/Images/TaskControl/restore.png", UriKind.Relative);
        }

        public void ShowError(Messages.Messages message)
        {
            this.ShowText(this.FindResource("Error").ToString(), "Message_" + message);
        }

        public void ShowMessage(Messages.Messages message)
        {
            this.ShowText(AppName, "Message_" + message);
        }
        #endregion

        #region Private methods
        private void ShowText(string title, string textKey)
        {
            NiceMessageBox messageBox = new NiceMessageBox();
            messageBox.SetMessage(title, this.FindResource(textKey).ToString());
            // WPF throws when Owner is a window that has never been shown, so it is set only while
            // the window is visible.
            if (this.IsVisible)
            {
                messageBox.Owner = this;
            }

            messageBox.ShowDialog();
        }

        /// <summary>
        /// Runs the action on the window's thread (task events come from the download threads).
        /// </summary>
        private void OnUi(Action action)
        {
            if (this.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                // Asynchronous, so a download thread never waits on the UI.
                this.Dispatcher.BeginInvoke(action);
            }
        }

        private void ShowSearch()
        {
            SearchTaskControl searchControl = new SearchTaskControl(this.topPanel.Children);
            searchControl.OnSearch += this.SearchControl_OnSearch;
            this.topPanel.Children.Add(searchControl);
            // SearchButton_Click adds no further search control while this stays true.
            ConfigurationManager.Instance.SearchShown = true;
        }

        private TaskConfig GetVideoConfig()
        {
            return new VideoTaskConfig(this.folderTextBox.Text, this.videoFormatBox.Text, (VideoQuality)this.videoQualityBox.SelectedItem);
        }

        /// <summary>
        /// Queues the link of the link box; a path of an existing file restores a saved-tasks .xml file or converts the file.
        /// </summary>
        private void DownloadLink(TaskConfig config)
        {
            string url = this.linkTextBox.Text.Trim();
            // An existing path is treated as a file and never handed to a URL parser.
            bool localFile = File.Exists(url);
            ParserBase parser = url == "" || localFile ? null : this.parserManager.GetParserForUrl(url, false);
            // Text that is neither a known link nor a file is ignored without a message.
            if ((parser == null && !localFile) || !this.MayStartDownload())
            {
                return;
            }

            // Saved-task files are restored even when Limited; only converting local files is
            // refused.
            if (localFile && Path.GetExtension(url).Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                this.tasksManager.AddTaskToQueue(this.tasksManager.CreateRestoreTask(url, config));
            }
            else if (localFile && GlobalConfiguration.Instance.Limited)
            {
                this.ShowError(Messages.Messages.ConvertLocal);
                return;
            }
            else if (localFile)
            {
                this.tasksManager.AddTaskToQueue(this.tasksManager.CreateConversionTask(url, config));
            }
            else
            {
                this.tasksManager.AddTaskToQueue(this.tasksManager.CreateTask(parser, url, config));
            }

            // Cleared only once a task is queued, so a refused link stays in the box.
            this.linkTextBox.Text = "";
        }

        /// <summary>
        /// False, after saying why, when the licence has expired or the trial has ended and blocks downloads.
        /// </summary>
        private bool MayStartDownload()
        {
            if (GlobalConfiguration.Instance.License == License.LicenseExpired)
            {
                this.ShowError(Messages.Messages.LicenseExpired);
                return false;
            }

            // An ended trial blocks only with BlockAfterTrial, which is true whenever the server
            // sent no value or could not be reached.
            if (GlobalConfiguration.Instance.License == License.TrialEnded && GlobalConfiguration.Instance.BlockAfterTrial)
            {
                this.ShowError(Messages.Messages.TrialEnded);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows a tray balloon with the task's title, or its link while it has none.
        /// </summary>
        private void ShowBalloon(string titleKey, Task task)
        {
            string text = task.ParseResult != null && !string.IsNullOrEmpty(task.ParseResult.Title) ? task.ParseResult.Title : task.Url;
            // The balloon stays for 3000 ms.
            this.trayIcon.ShowBalloonTip(3000, this.FindResource(titleKey).ToString(), text, System.Windows.Forms.ToolTipIcon.Info);
        }

        /// <summary>
        /// Adds a row to the download list for every task of the TasksManager that has none yet.
        /// </summary>
        private void ShowNewTasks()
        {
            // A snapshot, since Tasks may change on other threads during the loop.
            foreach (Task task in this.tasksManager.Tasks.ToArray())
            {
                // Add returns false for tasks that already have a row, so repeated PropertyChanged
                // events never duplicate rows.
                if (this.shownTasks.Add(task))
                {
                    this.tasksPanel.Children.Add(this.CreateTaskRow(task));
                }
            }
        }

        private UIElement CreateTaskRow(Task task)
        {
            TextBlock title = new TextBlock { Text = task.Url, Width = 300, Margin = new Thickness(2), TextTrimming = TextTrimming.CharacterEllipsis };
            ProgressBar progressBar = new ProgressBar { Width = 160, Height = 16 };
            TextBlock status = new TextBlock { Width = 120, Margin = new Thickness(6, 2, 2, 2) };
            Button pauseButton = new Button { Content = this.FindResource(task.IsPaused ? "Resume" : "Pause") };
            Button deleteButton = new Button { Content = "X" };
            Button subtitlesButton = new Button { Content = this.FindResource("Subtitles"), Visibility = Visibility.Collapsed };
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(5, 1, 5, 1) };
            // Captured per row, so the started balloon shows once per task.
            bool started = false;
            foreach (UIElement element in new UIElement[] { title, progressBar, status, pauseButton, deleteButton, subtitlesButton })
            {
                row.Children.Add(element);
            }

            if (task.ParseResult != null && !string.IsNullOrEmpty(task.ParseResult.Title))
            {
                title.Text = task.ParseResult.Title;
            }

            progressBar.SetProgress(task.GeneralPercentage, ProgressState.None);
            task.ParseFinished += (s, e) => this.OnUi(() =>
            {
                if (e.ParseResult != null && !string.IsNullOrEmpty(e.ParseResult.Title))
                {
                    title.Text = e.ParseResult.Title;
                }
            });
            task.ProgressChanged += (s, e) => this.OnUi(() =>
            {
                progressBar.SetProgress(e.Percentage, e.ProgressState);
                // Keeps the Converting text from being overwritten by a speed.
                if (e.ProgressState != ProgressState.Converting)
                {
                    status.Text = e.Speed;
                }

                if (e.ProgressState == ProgressState.Processing && !started)
                {
                    started = true;
                    if (ConfigurationManager.Instance.DownloadStartedBalloon)
                    {
                        this.ShowBalloon("Download", task);
                    }
                }
            });
            task.OnConversionStarted += (s, e) => this.OnUi(() =>
            {
                progressBar.SetProgressState(ProgressState.Converting);
                status.Text = this.FindResource("Converting").ToString();
            });
            task.OnPause += (s, e) => this.OnUi(() => pauseButton.Content = this.FindResource("Resume"));
            task.OnResume += (s, e) => this.OnUi(() => pauseButton.Content = this.FindResource("Pause"));
            task.Error += (s, e) => this.OnUi(() =>
            {
                progressBar.SetProgressState(ProgressState.Error);
                status.Text = this.FindResource("Failed") + " (" + e.Error + ")";
            });
            task.Complete += (s, e) => this.OnUi(() =>
            {
                progressBar.SetProgress(100, ProgressState.Complete);
                status.Text = this.FindResource("Done").ToString();
                DownloadTask downloadTask = task as DownloadTask;
                // Subtitles are offered only for a finished YouTube download that carries caption
                // data.
                if (downloadTask != null && downloadTask.VidParseResult != null && downloadTask.VidParseResult.Source == "YouTube"
                    && !string.IsNullOrEmpty(downloadTask.VidParseResult.CaptionData))
                {
                    subtitlesButton.Click += (s2, e2) => this.ShowSubtitles(downloadTask, e.FileName, subtitlesButton, status);
                    subtitlesButton.Visibility = Visibility.Visible;
                }

                if (ConfigurationManager.Instance.DownloadFinishedBalloon)
                {
                    this.ShowBalloon("Done", task);
                }

                // Deleted after the balloon, which still reads the task's title.
                if (ConfigurationManager.Instance.RemoveCompleted)
                {
                    task.Delete();
                }
            });
            task.OnDelete += (s, e) => this.OnUi(() => this.tasksPanel.Children.Remove(row));
            task.AuthenticationNeeded += (s, e) => TaskAuthenticationUtils.ShowAuthenticationWindow(this, task, this.tasksManager, e, () => this.tasksManager.SaveAllTasks());
            pauseButton.Click += (s, e) =>
            {
                if (task.IsPaused)
                {
                    task.Resume();
                }
                else
                {
                    task.Pause(false);
                }
            };
            deleteButton.Click += (s, e) => task.Delete();
            return row;
        }

        /// <summary>
        /// Lists the subtitle tracks of a finished YouTube video; the chosen one is saved as .srt beside the video.
        /// </summary>
        private void ShowSubtitles(DownloadTask task, string fileName, Button subtitlesButton, TextBlock status)
        {
            if (GlobalConfiguration.Instance.Limited)
            {
                this.ShowError(Messages.Messages.Subtitles);
                return;
            }

            SubtitleParser parser = new SubtitleParser(new GoogleChromeAuthenticator("www.youtube.com"));
            // Parses synchronously, before the menu opens.
            SubtitleParseResult result = (SubtitleParseResult)parser.ParseUrl(new ParseConfig(task.VidParseResult.CaptionData, task.Config, 0));
            ContextMenu menu = new ContextMenu { PlacementTarget = subtitlesButton };
            foreach (SubtitleTrack track in result.Tracks)
            {
                MenuItem item = new MenuItem { Header = track.Name + " (" + track.LangCode + ")" };
                item.Click += (s, e) =>
                {
                    // The subtitle is named after the video without its extension, e.g.
                    // C:\Videos\clip.mp4 gives C:\Videos\clip.
                    SubtitleTask subtitleTask = new SubtitleTask(track, result.UrlID, Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName)), result.Url);
                    subtitleTask.OnComplete += (s2, e2) => this.OnUi(() => status.Text = this.FindResource(e2.ProgressState == ProgressState.Complete ? "Done" : "Failed").ToString());
                    subtitleTask.BackgroundDownload();
                };
                menu.Items.Add(item);
            }

            // A disabled item keeps the menu from opening empty.
            if (menu.Items.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = this.FindResource("No_subtitles"), IsEnabled = false });
            }

            menu.IsOpen = true;
        }
        #endregion

        #region Events
        private void VideoButton_Click(object sender, RoutedEventArgs e)
        {
            this.DownloadLink(this.GetVideoConfig());
        }

        private void AudioButton_Click(object sender, RoutedEventArgs e)
        {
            this.DownloadLink(new AudioTaskConfig(this.folderTextBox.Text, this.audioFormatBox.Text, (AudioQuality)this.audioQualityBox.SelectedItem));
        }

        private void FolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new OpenFolderDialog { InitialDirectory = this.folderTextBox.Text };
            if (dialog.ShowDialog(this) == true)
            {
                this.folderTextBox.Text = dialog.FolderName;
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfigurationManager.Instance.SearchShown)
            {
                this.ShowSearch();
            }
        }

        private void PauseAllButton_Click(object sender, RoutedEventArgs e)
        {
            this.tasksManager.PauseAll(false);
        }

        private void ResumeAllButton_Click(object sender, RoutedEventArgs e)
        {
            this.tasksManager.ResumeAll();
        }

        private void ClearCompletedButton_Click(object sender, RoutedEventArgs e)
        {
            this.tasksManager.ClearCompleted();
        }

        private void OptionsButton_Click(object sender, RoutedEventArgs e)
        {
            new OptionsWindow(this.tasksManager) { Owner = this }.ShowDialog();
        }

        private void RestoreControl_OnRestore(object sender, EventArgs e)
        {
            if (!this.MayStartDownload())
            {
                return;
            }

            // Checked once before restoring; every preloaded task is then queued.
            foreach (Task task in this.tasksManager.LoadTaskFromPreLoad())
            {
                this.tasksManager.AddTaskToQueue(task);
            }
        }

        /// <summary>
        /// Download by name queues the first result; search by name lets the user choose from the results.
        /// </summary>
        private void SearchControl_OnSearch(object sender, SearchEventArgs e)
        {
            TaskConfig config = this.GetVideoConfig();
            // Download by name checks the licence at once; search checks it only after the user
            // picks results.
            if (!e.ShowResults)
            {
                if (this.MayStartDownload())
                {
                    this.tasksManager.AddTaskToQueue(this.tasksManager.CreateDownloadByNameTask(e.Query, config));
                }

                return;
            }

            ParserBase parser = this.parserManager.GetYouTubeSearchResultParser();
            // The search runs off the UI thread, and the results come back through OnUi.
            new Thread(() =>
            {
                PlaylistParserResult result = parser.ParseUrl(new ParseConfig(e.Query, config, 0)) as PlaylistParserResult;
                this.OnUi(() => this.ShowSearchResults(e.Query, result, config));
            }).Start();
        }

        private void ShowSearchResults(string query, PlaylistParserResult result, TaskConfig config)
        {
            // Also null when the parser returns something other than a PlaylistParserResult.
            if (result == null || result.Videos == null || result.Videos.Count == 0)
            {
                this.ShowText(AppName, "No_results");
                return;
            }

            PlaylistScreen playlistScreen = new PlaylistScreen(query, result.Videos) { Owner = this };
            if (playlistScreen.ShowDialog() != true || !this.MayStartDownload())
            {
                return;
            }

            if (playlistScreen.DownloadAll)
            {
                this.tasksManager.AddTaskToQueue(this.tasksManager.CreateYouTubeSearchTask(query, config));
                return;
            }

            foreach (PlaylistVideo video in playlistScreen.GetChosenVideos())
            {
                // Each chosen video gets its own copy of the config.
                this.tasksManager.AddTaskToQueue(this.tasksManager.CreateTask(this.parserManager.GetParserForUrl(video.VideoUrl, false), video.VideoUrl, config.Clone()));
            }
        }

        /// <summary>
        /// Pauses and saves the unfinished downloads, so that the next start continues them from their partial files.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Disposed first, so the icon does not linger in the tray.
            this.trayIcon.Dispose();
            // Paused before saving, so the saved state matches the partial files.
            this.tasksManager.PauseAll(true);
            this.tasksManager.SaveAllTasks(false);
            // Ends every thread, including the foreground configuration thread, which would
            // otherwise keep the process running.
            Environment.Exit(0);
        }

        /// <summary>
        /// With MinimizeToTray, minimizing hides the window behind the tray icon.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized && ConfigurationManager.Instance.MinimizeToTray)
            {
                // Once hidden, only the tray icon brings the window back.
                this.Hide();
            }
        }

        /// <summary>
        /// Brings the window back from the tray.
        /// </summary>
        private void TrayIcon_Click(object sender, EventArgs e)
        {
            this.Show();
            // Show alone leaves a minimized window minimized, so the state is reset and the window
            // activated.
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        /// <summary>
        /// Puts a newly copied link into the link box when its parser allows that and the list does not hold it yet.
        /// </summary>
        private void ClipboardTimer_Tick(object sender, EventArgs e)
        {
            string text;
            try
            {
                text = Clipboard.GetText().Trim();
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Another process holding the clipboard makes reads fail; the next tick tries
                // again.
                return;
            }

            if (text == this.lastClipboardText)
            {
                return;
            }

            // Remembered even when rejected, so clearing the link box does not refill it until the
            // clipboard changes.
            this.lastClipboardText = text;
            ParserBase parser = text == "" ? null : this.parserManager.GetParserForUrl(text, false);
            // Links already in the download list are not offered again.
            if (parser != null && parser.AllowClipboardAutoDetect() && !this.tasksManager.ContainsLink(text))
            {
                this.linkTextBox.Text = text;
            }
        }
        #endregion
    }
}
