using System.Collections.Generic;

namespace Parser.Parsers.Base
{
    /// <summary>
    /// One downloadable stream: its address (several for a file fetched in parts) and its format.
    /// </summary>
    public class VideoLink
    {
        /// <summary>
        /// A single address is stored as a one-element list, so Url is never a bare string. A given
        /// list is kept as the same instance.
        /// </summary>
        private List<string> m_Url;
        private FormatInfo m_FormatInfo;
        private int m_Itag;
        private string m_Referrer;
        private bool m_IsOriginalAudio;
        private string m_LangId;

        /// <summary>
        /// Itag 0 and no referrer when they are not given.
        /// </summary>
        public VideoLink(string url, FormatInfo formatInfo) : this(url, formatInfo, 0, null)
        {
        }

        public VideoLink(List<string> urls, FormatInfo formatInfo) : this(urls, formatInfo, 0, null)
        {
        }

        public VideoLink(string url, FormatInfo formatInfo, int itag, string referrer, bool isOriginalAudio = false, string langId = null)
            : this(new List<string> { url }, formatInfo, itag, referrer, isOriginalAudio, langId)
        {
        }

        public VideoLink(List<string> urls, FormatInfo formatInfo, int itag, string referrer, bool isOriginalAudio = false, string langId = null)
        {
            m_Url = urls;
            m_FormatInfo = formatInfo;
            m_Itag = itag;
            m_Referrer = referrer;
            m_IsOriginalAudio = isOriginalAudio;
            m_LangId = langId;
        }

        public List<string> Url
        {
            get { return m_Url; }
        }

        public FormatInfo FormatInfo
        {
            get { return m_FormatInfo; }
        }

        public int Itag
        {
            get { return m_Itag; }
        }

        public string Referrer
        {
            get { return m_Referrer; }
        }

        public bool IsOriginalAudio
        {
            get { return m_IsOriginalAudio; }
        }

        public string LangId
        {
            get { return m_LangId; }
        }

        public bool WebmCanBeMergedWithM4A { get; set; }

        /// <summary>
        /// The separate audio stream to merge with this video stream.
        /// </summary>
        public VideoLink Audio { get; set; }

        public bool IsLive { get; set; }

        public bool IsFirstFileIsMetaDataFile { get; set; }

        /// <summary>
        /// The parts are joined byte after byte.
        /// </summary>
        public bool BinaryMerge { get; set; }
    }
}
