/*
 * Describes one subtitle track: its id, display name, language code, original-language name, kind
 * and the URL to fetch it from. All values are set once in the constructor and are read-only
 * afterwards. ForceDownloadFromLink defaults to false. The JSON path of SubtitleParser sets it to
 * true and passes the track's own base URL, while the XML path leaves it false and passes the list
 * URL.
 */
namespace Parser.Parsers
{
    public class SubtitleTrack
    {
        private string m_ID;
        private string m_Name;
        private string m_LangCode;
        private string m_LangOriginal;
        private string m_Kind;
        private string m_Url;
        private bool m_ForceDownloadFromLink;

        public string ID
        {
            get
            {
                return m_ID;
            }
        }

        public string Name
        {
            get
            {
                return m_Name;
            }
        }

        public string LangCode
        {
            get
            {
                return m_LangCode;
            }
        }

        public string LangOriginal
        {
            get
            {
                return m_LangOriginal;
            }
        }

		public string Kind
		{
			get
			{
				return m_Kind;
			}
		}

        public string Url
        {
            get
            {
                return m_Url;
            }
        }

        public bool ForceDownloadFromLink
        {
            get
            {
                return m_ForceDownloadFromLink;
            }
        }

        public SubtitleTrack(string id, string name, string code, string original, string kind, string url, bool forceDownloadFromLink = false)
        {
            m_ID = id;
            m_Name = name;
            m_LangCode = code;
            m_LangOriginal = original;
            m_Kind = kind;
            m_Url = url;
            m_ForceDownloadFromLink = forceDownloadFromLink;
        }
    }
}
