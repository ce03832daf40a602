using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Parser.Parsers.Base;

namespace GUI
{
    /// <summary>
    /// Lists the videos of a search so that the user chooses which to download.
    /// </summary>
    public partial class PlaylistScreen : Window
    {
        #region Variables
        private List<OptionalVideo> videos = new List<OptionalVideo>();
        private ListSortDirection sortDirection = ListSortDirection.Descending;
        private bool downloadAll;
        #endregion

        #region Constructor
        public PlaylistScreen(string title, List<PlaylistVideo> videos)
        {
            InitializeComponent();
            LanguageManager.Instance.SetLanguage(this.Resources);
            this.Title = title;
            foreach (PlaylistVideo video in videos)
            {
                this.videos.Add(new OptionalVideo(video));
            }

            this.videoList.ItemsSource = this.videos;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// True when the user asked for every video of the list.
        /// </summary>
        public bool DownloadAll
        {
            get { return downloadAll; }
        }

        /// <summary>
        /// The videos the user chose.
        /// </summary>
        public List<PlaylistVideo> GetChosenVideos()
        {
            List<PlaylistVideo> chosen = new List<PlaylistVideo>();
            foreach (OptionalVideo video in this.videoList.SelectedItems)
            {
                chosen.Add(video.Video);
            }

            return chosen;
        }
        #endregion

        #region Events
        private void LengthHeader_Click(object sender, RoutedEventArgs e)
        {
            this.sortDirection = this.sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            ((ListCollectionView)CollectionViewSource.GetDefaultView(this.videoList.ItemsSource)).CustomSort = new ResultSort(this.sortDirection);
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.videoList.SelectedItems.Count > 0)
            {
                this.DialogResult = true;
            }
        }

        private void DownloadAllButton_Click(object sender, RoutedEventArgs e)
        {
            this.downloadAll = true;
            this.DialogResult = true;
        }
        #endregion

        /// <summary>
        /// A video of the list.
        /// </summary>
        public class OptionalVideo
        {
            private PlaylistVideo video;

            public OptionalVideo(PlaylistVideo video)
            {
                this.video = video;
            }

            public PlaylistVideo Video
            {
                get { return video; }
            }

            public string Title
            {
                get { return video.Title; }
            }

            public string Length
            {
                get { return video.Duration ?? ""; }
            }
        }
    }
}
