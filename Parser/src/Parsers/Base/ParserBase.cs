using System;
using System.IO;
using System.Net;
using System.Text;
using AuthenticationManager;
using Configuration;

namespace Parser.Parsers.Base
{
    /// <summary>
    /// The base of every site parser: fetches a link's page and hands it to ParserContent.
    /// </summary>
    public abstract class ParserBase
    {
        /// <summary>
        /// True only in the maker's online service; false in this program.
        /// </summary>
        public static bool Online = false;

        /// <summary>
        /// When true, parsers collect what they fetched in lastPageContent.
        /// </summary>
        public static bool TestMode = false;

        public static string lastPageContent = "";

        protected AuthenticatorBase m_Authenticator;
        protected bool m_WriteDebugLog;

        public ParserBase(AuthenticatorBase authenticator)
        {
            m_Authenticator = authenticator;
            // Debug logging is on only when --writelogs appears on the command line. It is checked
            // once, when the parser is created.
            m_WriteDebugLog = Environment.CommandLine.Contains("--writelogs");
        }

        public AuthenticatorBase Authenticator
        {
            get { return m_Authenticator; }
        }

        #region Site specific

        public abstract bool IsTitleSupported(string title);

        public abstract string FixTitle(string title);

        public abstract string GetSource();

        public abstract ParseResult EmptyParseResult();

        public virtual string GetId(string Url)
        {
            return Url;
        }

        public virtual ParserId GetParserId()
        {
            return ParserId.Other;
        }

        public virtual bool IsUrlSupported(string Url)
        {
            return !string.IsNullOrEmpty(Url);
        }

        public virtual bool IsPlaylist(string Url)
        {
            return false;
        }

        public virtual bool AllowClipboardAutoDetect()
        {
            return true;
        }

        public virtual bool IsFormatSupported(string format)
        {
            return true;
        }

        /// <summary>
        /// How many bytes one range request of a download asks for.
        /// </summary>
        public virtual long GetBytesPerRequest(long fileSize, long length)
        {
            // By default one request asks for the whole file.
            return fileSize;
        }

        #endregion

        #region Parsing

        /// <summary>
        /// Fetches the page only when PageContent is null, then hands it to ParserContent. Any
        /// exception, from the request or from parsing, becomes HandleParseException's result
        /// instead of propagating.
        /// </summary>
        public virtual ParseResult ParseUrl(ParseConfig parseConfig)
        {
            // Starts as the requested link, so the error handler has a value even when the request
            // fails before any response.
            string lastUrl = parseConfig.Url;
            try
            {
                if (parseConfig.PageContent == null)
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(parseConfig.Url);
                    AddSourceSpecificHeaders(req);
                    if (parseConfig.Referrer != null)
                    {
                        req.Referer = parseConfig.Referrer;
                    }
                    using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                    {
                        // Read inside the using block because the response is disposed afterwards.
                        // After redirects this differs from Url.
                        parseConfig.ActualUrl = response.ResponseUri.ToString();
                        lastUrl = parseConfig.ActualUrl;
                        parseConfig.PageContent = ReadResponse(response);
                    }
                }
                return ParserContent(parseConfig);
            }
            catch (Exception e)
            {
                return HandleParseException(e, parseConfig.Url, lastUrl);
            }
        }

        protected virtual ParseResult ParserContent(ParseConfig parseConfig)
        {
            return EmptyParseResult();
        }

        protected virtual void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            // The authenticator's cookies are sent only when it asks for them and, in the limited
            // edition, only if it is not limited in the trial. Otherwise an empty container still
            // makes the request handle cookies.
            if (m_Authenticator != null && m_Authenticator.AddCookieContainer() && (!GlobalConfiguration.Instance.Limited || !m_Authenticator.IsLimitedInTrial()))
            {
                req.CookieContainer = m_Authenticator.GetCookieContainer();
            }
            else
            {
                req.CookieContainer = new CookieContainer();
            }
        }

        public virtual ParseResult HandleParseException(Exception e, string url, string lastUrl)
        {
            return EmptyParseResult();
        }

        #endregion

        #region Retrieval

        protected string RetrieveURL(string url)
        {
            return RetrieveURL(url, 0);
        }

        /// <param name="timeout">Milliseconds; 0 for the default.</param>
        protected string RetrieveURL(string url, int timeout)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            AddSourceSpecificHeaders(req);
            if (timeout > 0)
            {
                // Zero or a negative value leaves the request's default timeout.
                req.Timeout = timeout;
            }
            return GetResponse(req);
        }

        protected string GetResponse(HttpWebRequest req)
        {
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                return ReadResponse(response);
            }
        }

        private static string ReadResponse(HttpWebResponse response)
        {
            // Always decodes as UTF-8, whatever charset the server declares.
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), GetEncoding()))
            {
                return reader.ReadToEnd();
            }
        }

        public static Encoding GetEncoding()
        {
            return Encoding.UTF8;
        }

        #endregion

        #region Text

        /// <summary>
        /// The text after the first start up to the next end (to the end of the text when there is no end);
        /// null when start is absent.
        /// </summary>
        public static string FindStringBetween(string text, string start, string end)
        {
            // Null text gives null as well.
            if (text == null)
            {
                return null;
            }
            int index = text.IndexOf(start, StringComparison.Ordinal);
            if (index < 0)
            {
                return null;
            }
            index += start.Length;
            // The search for end starts after start, so end may equal start. For example, text
            // "a=1;b=2" with start "a=" and end ";" gives "1".
            int endIndex = text.IndexOf(end, index, StringComparison.Ordinal);
            return endIndex < 0 ? text.Substring(index) : text.Substring(index, endIndex - index);
        }

        public static string FindStringBetween(string text, string start, char end)
        {
            return FindStringBetween(text, start, end.ToString());
        }

        #endregion

        /// <summary>
        /// Appends to DebugLog.txt in the data folder, each line starting with a sortable
        /// timestamp. Only IOException is swallowed; other exceptions, such as access errors, still
        /// propagate.
        /// </summary>
        protected void WriteError(Exception ex)
        {
            try
            {
                Directory.CreateDirectory(ConfigurationManager.DataFolder);
                File.AppendAllText(Path.Combine(ConfigurationManager.DataFolder, "DebugLog.txt"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
            }
            catch (IOException)
            {
            }
        }
    }
}
