namespace Parser.Parsers.Base
{
    /// <summary>
    /// One entry of a playlist: a link to parse and what to show of it.
    /// </summary>
    public class PlaylistVideo
    {
        private MediaType m_MediaType;
        private string m_Title;
        private string m_VideoUrl;
        /// <summary>
        /// Display text made by Utils.SecondsToString, or empty when the length is unknown.
        /// </summary>
        private string m_Duration;
        private string m_Image;
        private string m_Author;

        /// <summary>
        /// Entries made through this overload are always of type Video.
        /// </summary>
        public PlaylistVideo(string title, string videoUrl, string duration, string image, string author = "") : this(MediaType.Video, title, videoUrl, duration, image, author)
        {
        }

        public PlaylistVideo(MediaType mediaType, string title, string videoUrl, string duration, string image, string author)
        {
            m_MediaType = mediaType;
            m_Title = title;
            m_VideoUrl = videoUrl;
            m_Duration = duration;
            m_Image = image;
            m_Author = author;
        }

        public MediaType MediaType
        {
            get { return m_MediaType; }
        }

        public string Title
        {
            get { return m_Title; }
        }

        public string VideoUrl
        {
            get { return m_VideoUrl; }
        }

        public string Duration
        {
            get { return m_Duration; }
        }

        public string Image
        {
            get { return m_Image; }
        }

        public string Author
        {
            get { return m_Author; }
        }
    }
}
