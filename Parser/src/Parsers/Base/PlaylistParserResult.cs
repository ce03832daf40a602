using System.Collections.Generic;
using AuthenticationManager;

namespace Parser.Parsers.Base
{
    /// <summary>
    /// The result of parsing a list: its videos, each to be parsed on its own.
    /// </summary>
    public class PlaylistParserResult : ParseResult
    {
        private List<PlaylistVideo> m_Videos;
        private bool m_IsRealPlaylist;
        private string m_Author;

        /// <summary>
        /// The base constructor cuts the title to 150 characters. Videos may be null, as in empty
        /// results.
        /// </summary>
        public PlaylistParserResult(List<PlaylistVideo> videos, string title, string source, string image, AuthenticationNeededReason result, string url, bool isRealPlaylist = true, string author = "", bool isChannel = false)
            : base(source, result, title, image, url)
        {
            m_Videos = videos;
            m_IsRealPlaylist = isRealPlaylist;
            m_Author = author;
        }

        public List<PlaylistVideo> Videos
        {
            get { return m_Videos; }
        }

        /// <summary>
        /// False when the videos were found on an ordinary page rather than in a site's list.
        /// </summary>
        public bool IsRealPlaylist
        {
            get { return m_IsRealPlaylist; }
        }

        public string Author
        {
            get { return m_Author; }
        }
    }
}
