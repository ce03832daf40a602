using System;
using System.Collections.Generic;
using AuthenticationManager;

namespace Parser.Parsers.Base
{
    /// <summary>
    /// The result of parsing one video: its links, length, artist and, for YouTube, its caption tracks.
    /// </summary>
    public class VideoParseResult : ParseResult
    {
        private MediaType m_MediaType;
        private string m_AuthorHomePage;
        private List<VideoLink> m_VideoLinks;
        private int m_Length;
        private string m_Artist;
        private string m_RegionData;
        private string m_CaptionData;

        /// <summary>
        /// Chains to the other constructor, which resets region and caption data to empty, and only
        /// then sets them. Assigning them before the chained call would lose them.
        /// </summary>
        public VideoParseResult(string authorHomePage, List<VideoLink> videoLinks, string source, string title, int length, string image, string artist, AuthenticationNeededReason result, string url, string regionData = "", string captionData = "")
            : this(MediaType.Video, authorHomePage, videoLinks, source, title, length, image, artist, result, url)
        {
            m_RegionData = regionData;
            m_CaptionData = captionData;
        }

        /// <summary>
        /// Length is in seconds; it is passed to Utils.SecondsToString for display.
        /// </summary>
        public VideoParseResult(MediaType mediaType, string authorHomePage, List<VideoLink> videoLinks, string source, string title, int length, string image, string artist, AuthenticationNeededReason result, string url)
            : base(source, result, title, image, url)
        {
            m_MediaType = mediaType;
            m_AuthorHomePage = authorHomePage;
            m_VideoLinks = videoLinks;
            m_Length = length;
            m_Artist = artist;
            m_RegionData = "";
            m_CaptionData = "";
        }

        public MediaType MediaType
        {
            get { return m_MediaType; }
        }

        public string AuthorHomePage
        {
            get { return m_AuthorHomePage; }
        }

        public List<VideoLink> VideoLinks
        {
            get { return m_VideoLinks; }
        }

        public int Length
        {
            get { return m_Length; }
        }

        public string Artist
        {
            get { return m_Artist; }
        }

        public string RegionData
        {
            get { return m_RegionData; }
        }

        /// <summary>
        /// The caption tracks of the player response (JSON), which SubtitleParser lists.
        /// </summary>
        public string CaptionData
        {
            get { return m_CaptionData; }
        }

        /// <summary>
        /// The title without the artist's name in front of it.
        /// </summary>
        public string GetSongName()
        {
            // Strips a leading "Artist - " regardless of case. For example, artist "Abc" and title
            // "abc - Song" give "Song", dropping the artist's length plus 3 characters. Otherwise
            // the title is returned unchanged.
            if (!string.IsNullOrEmpty(m_Artist) && Title != null && Title.StartsWith(m_Artist + " - ", StringComparison.OrdinalIgnoreCase))
            {
                return Title.Substring(m_Artist.Length + 3).Trim();
            }
            return Title;
        }
    }
}
