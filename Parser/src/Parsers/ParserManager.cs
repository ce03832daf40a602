using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// Creates every parser of the program and picks the one for a link.
    /// </summary>
    public class ParserManager
    {
        private List<ParserBase> m_Parsers;
        private DefaultParser m_DefaultParser;
        private ConversionParser m_ConversionParser;
        private YouTubeSearchResultParser m_YouTubeSearchResultParser;
        private AutomaticParser m_AutomaticParser;
        private RestoreParser m_RestoreParser;

        public ParserManager()
        {
            // These four are built first because other parsers take them as constructor arguments.
            // That way the instance in the list is the same one the others call. EmbeddedParser
            // stays last so that every site-specific parser is tried before it.
            YouTubeParser.YouTubeParser youTubeParser = new YouTubeParser.YouTubeParser(new GoogleChromeAuthenticator("www.youtube.com"));
            SoundCloudParser soundCloudParser = new SoundCloudParser(new GoogleChromeAuthenticator("soundcloud.com"));
            YouKuParser youKuParser = new YouKuParser(new GoogleChromeAuthenticator("www.youku.com"));
            ZapkolikParser zapkolikParser = new ZapkolikParser(new GoogleChromeAuthenticator("www.zapkolik.com"));

            // Specific sites first, lists before the single videos of the same site.
            m_Parsers = new List<ParserBase>
            {
                youTubeParser,
                new FacebookParser(new GoogleChromeAuthenticator("www.facebook.com")),
                new TwitterParser(new TwitterWimgParser(new GoogleChromeAuthenticator("twitter.com")), this, new GoogleChromeAuthenticator("twitter.com")),
                new TiktokParser(new GoogleChromeAuthenticator("www.tiktok.com")),
                new InstagramStoryParser(new GoogleChromeAuthenticator("www.instagram.com"), false),
                new BilibiliPlaylistParser(new GoogleChromeAuthenticator("www.bilibili.com")),
                new BilibiliParser(new GoogleChromeAuthenticator("www.bilibili.com")),
                new MixcloudPlaylistParser(new GoogleChromeAuthenticator("www.mixcloud.com")),
                new MixcloudParser(new GoogleChromeAuthenticator("www.mixcloud.com")),
                new SoundCloudSetParser(new GoogleChromeAuthenticator("soundcloud.com"), soundCloudParser),
                soundCloudParser,
                new TudouListplayParser(new GoogleChromeAuthenticator("www.tudou.com")),
                new TudouInsideYouKuParser(youKuParser, new GoogleChromeAuthenticator("video.tudou.com")),
                youKuParser,
                new IxiguaParser(new GoogleChromeAuthenticator("www.ixigua.com")),
                new BreakParser(youTubeParser, new GoogleChromeAuthenticator("www.break.com")),
                zapkolikParser,
                new EmbeddedParser(null)
            };
            // The DefaultParser is kept out of m_Parsers. It is tried only after every listed
            // parser and the title guess have failed.
            m_DefaultParser = new DefaultParser(this, zapkolikParser);
            m_ConversionParser = new ConversionParser();
            // The search parser gets its own authenticator instance, separate from the one used by
            // the listed youTubeParser.
            m_YouTubeSearchResultParser = new YouTubeSearchResultParser(new GoogleChromeAuthenticator("www.youtube.com"));
            m_AutomaticParser = new AutomaticParser(m_YouTubeSearchResultParser, youTubeParser);
            m_RestoreParser = new RestoreParser();
        }

        /// <summary>
        /// The first parser that supports the link; else, when blindGuess, the parser that knows the page's
        /// title; else the DefaultParser when it supports the link; else fallback (a name or query).
        /// </summary>
        public ParserBase GetParserForUrl(string url, ParserBase fallback, bool blindGuess)
        {
            // The first match wins, so the list order decides between parsers that both accept a
            // link.
            foreach (ParserBase parser in m_Parsers)
            {
                if (parser.IsUrlSupported(url))
                {
                    return parser;
                }
            }
            if (blindGuess)
            {
                // A blind guess costs a page fetch of up to 15 seconds. A failed fetch is passed
                // on as an empty page, not as null.
                string title = DefaultParser.GetTitle(RetrievePage(url) ?? "");
                if (title != null)
                {
                    // Title tests also stop at the first match. A title holding both " | " and "on
                    // SoundCloud" goes to SoundCloudSetParser, which is listed first.
                    foreach (ParserBase parser in m_Parsers)
                    {
                        if (parser.IsTitleSupported(title))
                        {
                            return parser;
                        }
                    }
                }
            }
            if (m_DefaultParser.IsUrlSupported(url))
            {
                return m_DefaultParser;
            }
            // Can be null when the overload without a fallback was used.
            return fallback;
        }

        public ParserBase GetParserForUrl(string url, bool blindGuess)
        {
            return GetParserForUrl(url, null, blindGuess);
        }

        private static string RetrievePage(string url)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url.StartsWith("http") ? url : "http://" + url);
                req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
                // 15000 ms, which is 15 seconds.
                req.Timeout = 15000;
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), ParserBase.GetEncoding()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // Every failure gives null: a timeout, a name lookup error, or an error status,
                // which GetResponse throws as WebException.
                return null;
            }
        }

        public ParserBase GetConversionParser()
        {
            return m_ConversionParser;
        }

        public ParserBase GetYouTubeSearchResultParser()
        {
            return m_YouTubeSearchResultParser;
        }

        public ParserBase GetAutomaticParser()
        {
            return m_AutomaticParser;
        }

        public ParserBase GetRestoreParser()
        {
            return m_RestoreParser;
        }
    }
}
