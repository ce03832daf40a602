using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using AuthenticationManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// A SoundCloud track: the page gives the client id, the API the track and its progressive mp3 stream.
    /// </summary>
    public class SoundCloudParser : ParserBase
    {
        private string m_ClientId;

        public SoundCloudParser(AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        public override bool IsUrlSupported(string Url)
        {
            // The host test ignores case, on top of the base class check.
            return base.IsUrlSupported(Url) && Url.ToLower().Contains("soundcloud.com/");
        }

        public override bool IsTitleSupported(string title)
        {
            return title.Contains("on SoundCloud");
        }

        public override string FixTitle(string title)
        {
            // Keeps the text before the first "|", so "Song by X | Listen online" becomes "Song by
            // X". A title that is empty or only bars gives no pieces, and [0] throws.
            return title.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        }

        public override string GetSource()
        {
            return "SoundCloud";
        }

        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.None, "");
        }

        public override bool IsFormatSupported(string format)
        {
            // Every format except mp4 is accepted.
            return format != "mp4";
        }

        /// <summary>
        /// The client id the API wants, null until FindClientId found it.
        /// </summary>
        public string GetClientId()
        {
            return m_ClientId;
        }

        /// <summary>
        /// Looks for the client id in the scripts the page names (the last ones first) and keeps it.
        /// </summary>
        public bool FindClientId(string pageContent)
        {
            MatchCollection scripts = Regex.Matches(pageContent, "<script[^>]+src=\"(?<src>[^\"]+)\"");
            // Scripts are tried from last to first, one fetch each, until an id is found. The id
            // is then kept for this instance's lifetime, and SoundCloudSetParser shares it.
            for (int i = scripts.Count - 1; i >= 0 && m_ClientId == null; i--)
            {
                // The id must be exactly 32 letters or digits.
                Match m = Regex.Match(RetrieveURL(scripts[i].Groups["src"].Value), "client_id\\s*:\\s*\"(?<id>[0-9a-zA-Z]{32})\"");
                if (m.Success)
                {
                    m_ClientId = m.Groups["id"].Value;
                }
            }
            return m_ClientId != null;
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            if (GetClientId() == null && !FindClientId(parseConfig.PageContent))
            {
                return EmptyParseResult();
            }
            // The query string is dropped before resolving, so ".../track?in=x" is resolved as
            // ".../track".
            JObject track = JsonConvert.DeserializeObject(RetrieveURL("https://api-v2.soundcloud.com/resolve?url=" + HttpUtility.UrlEncode(parseConfig.Url.Split('?')[0]) + "&client_id=" + m_ClientId)) as JObject;
            List<VideoLink> links = new List<VideoLink>();
            foreach (JToken transcoding in track["media"]["transcodings"])
            {
                // Only progressive streams are kept, so a track without one gives an empty link
                // list.
                if (transcoding["format"]["protocol"].ToString() == "progressive")
                {
                    JObject stream = JsonConvert.DeserializeObject(RetrieveURL(transcoding["url"] + "?client_id=" + m_ClientId)) as JObject;
                    links.Add(new VideoLink(stream["url"].ToString(), new FormatInfo("mp3", 0, 128)));
                }
            }
            // The API gives milliseconds. Integer division truncates, so 215999 becomes 215
            // seconds.
            return new VideoParseResult(null, links, GetSource(), track["title"].ToString(), (int)track["duration"] / 1000, track["artwork_url"].ToString(), track["user"]["username"].ToString(), AuthenticationNeededReason.None, parseConfig.Url);
        }
    }
}
