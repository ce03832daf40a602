using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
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
        public static Window win;
        public static readonly string AppName = "YouTube By Click";

        private ParserManager parserManager;
        private TasksManager tasksManager;
        private HashSet<Task> shownTasks = new HashSet<Task>();
        #endregion

        #region Constructor
        public MainWindow()
        {
            InitializeComponent();
            win = this;
            LanguageManager.Instance.SetLanguage(this.Resources);

            ProxyUtils.SetProxy();
            GlobalConfiguration.Instance.LoadConfigAsync();
            this.parserManager = new ParserManager();
            this.tasksManager = new TasksManager(this.parserManager);
            this.tasksManager.PropertyChanged += (s, e) => this.OnUi(this.ShowNewTasks);
            this.DataContext = this.tasksManager;

            this.videoQualityBox.ItemsSource = Enum.GetValues(typeof(VideoQuality));
            this.videoQualityBox.SelectedItem = VideoQuality.Q720;
            this.audioQualityBox.ItemsSource = Enum.GetValues(typeof(AudioQuality));
            this.audioQualityBox.SelectedItem = AudioQuality.Q192;
            this.folderTextBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);

            this.tasksManager.LoadTasksFromXml(true);
            if (this.tasksManager.PreLoadCount > 0)
            {
                RestoreTaskControl restoreControl = new RestoreTaskControl(this.topPanel.Children, this.tasksManager);
                restoreControl.OnRestore += this.RestoreControl_OnRestore;
                this.topPanel.Children.Add(restoreControl);
            }

            this.ShowSearch();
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
                this.Dispatcher.BeginInvoke(action);
            }
        }

        private void ShowSearch()
        {
            SearchTaskControl searchControl = new SearchTaskControl(this.topPanel.Children);
            searchControl.OnSearch += this.SearchControl_OnSearch;
            this.topPanel.Children.Add(searchControl);
            ConfigurationManager.Instance.SearchShown = true;
        }

        private TaskConfig GetVideoConfig()
        {
            return new VideoTaskConfig(this.folderTextBox.Text, this.videoFormatBox.Text, (VideoQuality)this.videoQualityBox.SelectedItem);
        }

        private void DownloadLink(TaskConfig config)
        {
            string url = this.linkTextBox.Text.Trim();
            ParserBase parser = url == "" ? null : this.parserManager.GetParserForUrl(url, false);
            if (parser != null)
            {
                this.tasksManager.AddTaskToQueue(this.tasksManager.CreateTask(parser, url, config));
                this.linkTextBox.Text = "";
            }
        }

        /// <summary>
        /// Adds a row to the download list for every task of the TasksManager that has none yet.
        /// </summary>
        private void ShowNewTasks()
        {
            foreach (Task task in this.tasksManager.Tasks.ToArray())
            {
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
                progressBar.SetProgress(e.Percantage, e.ProgressState);
                status.Text = e.Speed;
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
                if (downloadTask != null && downloadTask.VidParseResult != null && downloadTask.VidParseResult.Source == "YouTube"
                    && !string.IsNullOrEmpty(downloadTask.VidParseResult.CaptionData))
                {
                    subtitlesButton.Click += (s2, e2) => this.ShowSubtitles(downloadTask, e.FileName, subtitlesButton, status);
                    subtitlesButton.Visibility = Visibility.Visible;
                }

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
            SubtitleParseResult result = (SubtitleParseResult)parser.ParseUrl(new ParseConfig(task.VidParseResult.CaptionData, task.Config, 0));
            ContextMenu menu = new ContextMenu { PlacementTarget = subtitlesButton };
            foreach (SubtitleTrack track in result.Tracks)
            {
                MenuItem item = new MenuItem { Header = track.Name + " (" + track.LangCode + ")" };
                item.Click += (s, e) =>
                {
                    SubtitleTask subtitleTask = new SubtitleTask(track, result.UrlID, Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName)), result.Url);
                    subtitleTask.OnComplete += (s2, e2) => this.OnUi(() => status.Text = this.FindResource(e2.ProgressState == ProgressState.Complete ? "Done" : "Failed").ToString());
                    subtitleTask.BackgroundDownload();
                };
                menu.Items.Add(item);
            }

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
            if (!e.ShowResults)
            {
                this.tasksManager.AddTaskToQueue(this.tasksManager.CreateDownloadByNameTask(e.Query, config));
                return;
            }

            ParserBase parser = this.parserManager.GetYouTubeSearchResultParser();
            new Thread(() =>
            {
                PlaylistParserResult result = parser.ParseUrl(new ParseConfig(e.Query, config, 0)) as PlaylistParserResult;
                this.OnUi(() => this.ShowSearchResults(e.Query, result, config));
            }).Start();
        }

        private void ShowSearchResults(string query, PlaylistParserResult result, TaskConfig config)
        {
            if (result == null || result.Videos == null || result.Videos.Count == 0)
            {
                this.ShowText(AppName, "No_results");
                return;
            }

            PlaylistScreen playlistScreen = new PlaylistScreen(query, result.Videos) { Owner = this };
            if (playlistScreen.ShowDialog() != true)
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
                this.tasksManager.AddTaskToQueue(this.tasksManager.CreateTask(this.parserManager.GetParserForUrl(video.VideoUrl, false), video.VideoUrl, config.Clone()));
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Environment.Exit(0);
        }
        #endregion
    }
}
