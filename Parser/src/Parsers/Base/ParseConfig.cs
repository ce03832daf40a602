using Parser.Tasks;

namespace Parser.Parsers.Base
{
    /// <summary>
    /// What a parser is asked to parse: the link, the task's config, how deep in other pages it is,
    /// and, once fetched, the page and the address that answered.
    /// </summary>
    public class ParseConfig
    {
        private string m_Url;
        private TaskConfig m_Config;
        private string m_FromFile;
        private string m_PageContent;
        private int m_Depth;
        private string m_Referrer;
        private string m_ActualUrl;

        /// <summary>
        /// Used when the page is not fetched yet: no file, no content and no referrer, so
        /// ParserBase.ParseUrl will download it.
        /// </summary>
        public ParseConfig(string url, TaskConfig config, int depth) : this(url, config, null, null, depth, null)
        {
        }

        public ParseConfig(string url, TaskConfig config, string fromFile, string pageContent, int depth, string referrer)
        {
            m_Url = url;
            m_Config = config;
            m_FromFile = fromFile;
            m_PageContent = pageContent;
            m_Depth = depth;
            m_Referrer = referrer;
        }

        public string Url
        {
            get { return m_Url; }
            set { m_Url = value; }
        }

        public TaskConfig Config
        {
            get { return m_Config; }
        }

        public string FromFile
        {
            get { return m_FromFile; }
        }

        /// <summary>
        /// Null means not fetched yet. ParserBase.ParseUrl sends a request only then and fills this
        /// in, so a preset value skips the request.
        /// </summary>
        public string PageContent
        {
            get { return m_PageContent; }
            set { m_PageContent = value; }
        }

        public int Depth
        {
            get { return m_Depth; }
            set { m_Depth = value; }
        }

        /// <summary>
        /// The page that linked to Url, sent as the referrer.
        /// </summary>
        public string Referrer
        {
            get { return m_Referrer; }
        }

        /// <summary>
        /// The address that answered, after redirects.
        /// </summary>
        public string ActualUrl
        {
            get { return m_ActualUrl; }
            internal set { m_ActualUrl = value; }
        }

        /// <summary>
        /// Copies ActualUrl as well, which the constructor cannot set. The clone shares the same
        /// TaskConfig instance.
        /// </summary>
        public ParseConfig Clone()
        {
            ParseConfig clone = new ParseConfig(m_Url, m_Config, m_FromFile, m_PageContent, m_Depth, m_Referrer);
            clone.m_ActualUrl = m_ActualUrl;
            return clone;
        }
    }
}
