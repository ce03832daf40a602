/*
 * Lists the subtitle tracks available for a YouTube video. ParseUrl takes one of three inputs: a
 * timedtext URL, a page URL with a v= parameter, or a JSON array of caption tracks. Either kind of
 * URL is rewritten into a track-list request and passed to the base ParseUrl. ParserContent then
 * reads <track> elements from the XML page content. JSON input is parsed at once, with no request.
 * Both paths build a SubtitleParseResult.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;

namespace Parser.Parsers
{
    public class SubtitleParser : ParserBase
    {
        public SubtitleParser(AuthenticationManager.AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        public override bool IsUrlSupported(string Url)
        {
            // No URL and no title (see IsTitleSupported) are ever reported as supported by this
            // parser.
            return false;
        }

        public override string FixTitle(string title)
        {
            return title;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            string listUrl = "";
            string videoId;
            if (parseConfig.Url.StartsWith("http"))
            {
                if (parseConfig.Url.Contains("timedtext?"))
                {
                    listUrl = parseConfig.Url.Replace("\\/", "/").Replace("\\u0026", "&") + "&asrs=1&type=list&tlangs=1";
                }
                else
                {
                    videoId = GetVideoId(parseConfig.Url);
                    // The video id is the text between "v=" and the next "&"; for example,
                    // "watch?v=abc&t=5" gives "abc".
                    listUrl = "https://video.google.com/timedtext?hl=en&v=" + videoId + "&type=list";
                }
                parseConfig.Url = listUrl;
                return base.ParseUrl(parseConfig);
            }
            List<SubtitleTrack> tracks = new List<SubtitleTrack>();
            try
            {
                // Input that does not start with "http" is treated as a JSON array. If it fails to
                // parse or is not an array, the track list stays empty and no error is raised.
                // Each item needs baseUrl, name.simpleText and languageCode, and an item missing
                // any of them is skipped. baseUrl serves as both the ID and the URL, the name
                // fills both the name and the original language, and ForceDownloadFromLink is
                // true.
                foreach (JToken item in ((JArray)JsonConvert.DeserializeObject(parseConfig.Url)))
                {
                    try
                    {
                        string kind = "";
                        tracks.Add(new SubtitleTrack(item["baseUrl"].ToString(), item["name"]["simpleText"].ToString(), item["languageCode"].ToString(), item["name"]["simpleText"].ToString(), kind, item["baseUrl"].ToString(), forceDownloadFromLink: true));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return new SubtitleParseResult(tracks, GetVideoId(parseConfig.Url), GetSource(), AuthenticationManager.AuthenticationNeededReason.None, "", "", parseConfig.Url);
        }

        private string GetVideoId(string url)
        {
            return FindStringBetween(url, "v=", "&");
        }

        public override bool IsTitleSupported(string title)
        {
            return false;
        }

        public override ParseResult EmptyParseResult()
        {
            return new SubtitleParseResult(new List<SubtitleTrack>(), "", GetSource(), AuthenticationManager.AuthenticationNeededReason.None, "", "", "");
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // With a null resolver, external DTDs and entities referenced by the fetched XML are
            // not loaded.
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(parseConfig.PageContent);
            XmlNodeList trackNodes = xmlDocument.DocumentElement.GetElementsByTagName("track");
            List<SubtitleTrack> tracks = new List<SubtitleTrack>();
            // Each track needs the id, name, lang_code and lang_original attributes. A missing one
            // throws, and that track is skipped by the empty catch. kind is optional and defaults
            // to "". Every track stores the list URL as its Url.
            foreach (XmlNode item in trackNodes)
            {
                try
                {
                    string kind = "";
                    if (item.Attributes["kind"] != null)
                    {
                        kind = item.Attributes["kind"].Value;
                    }
                    tracks.Add(new SubtitleTrack(item.Attributes["id"].Value, item.Attributes["name"].Value, item.Attributes["lang_code"].Value, item.Attributes["lang_original"].Value, kind, parseConfig.Url));
                }
                catch
                {
                }
            }
            return new SubtitleParseResult(tracks, GetVideoId(parseConfig.Url), GetSource(), AuthenticationManager.AuthenticationNeededReason.None, "", "", parseConfig.Url);
        }

        public override string GetSource()
        {
            return "YouTube";
        }
    }
}
