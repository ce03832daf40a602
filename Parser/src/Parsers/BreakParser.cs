/*
 * Parses Break.com video and embed pages. ParserContent first collects every JSON "url" value in
 * the page that points to an .mp4 file. When there are none, it looks for an embedded YouTube
 * iframe and hands a watch URL for that id to the injected YouTubeParser, passing the same Config
 * and a Depth one higher. If neither is found, the empty result is returned.
 */
using AuthenticationManager;
using Configuration;
using History;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;
using Parser.Parsers.YouTubeParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Net.Security;

// ReSharper disable once CheckNamespace
namespace Parser.Parsers
{
    public class BreakParser : ParserBase
    {
        /// <summary>
        /// Parser that receives the request when the page only embeds a YouTube video.
        /// </summary>
        private YouTubeParser.YouTubeParser m_YouTubeParser;
        public BreakParser(YouTubeParser.YouTubeParser youTubeParser, AuthenticatorBase authenticator)
            : base(authenticator)
        {
            this.m_YouTubeParser = youTubeParser;
        }

        public override bool IsUrlSupported(string Url)
        {
            // Lowercasing makes the domain and path check case-insensitive.
            return base.IsUrlSupported(Url) && (Url.ToLower().Contains("break.com/video/") || Url.ToLower().Contains("break.com/embed/"));
        }
        public override bool IsTitleSupported(string title)
        {
            return title.Contains("| Break.com");
        }

        public override string FixTitle(string title)
        {
            // The longer suffix must be removed first: otherwise "Clip | Video | Break.com" would
            // lose only "| Break.com" and trim to "Clip | Video".
            return title.Replace("| Video | Break.com", "").Replace("| Break.com", "").Trim();
        }
        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);

            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }
        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            var links = GetVideoLinks(parseConfig.PageContent);
            if (links.Count > 0)
            {

                return new VideoParseResult(null, links, GetSource(), GetTitle(parseConfig.PageContent), 0, GetThumbnail(parseConfig.PageContent), "", AuthenticationNeededReason.NotNeeded, parseConfig.Url, "", "");
            }

            // The id stops at a quote or "?", so an embed src of ".../embed/abc123?rel=0" yields
            // abc123.
            var matchYouTube = Regex.Match(parseConfig.PageContent, "<iframe[^>]*src=\"https://www.youtube.com/embed/(?<id>[^\"\\?]*)(\"|\\?)");
            if (matchYouTube.Success)
            {
                ParseConfig pc = new ParseConfig("https://www.youtube.com/watch?v=" + matchYouTube.Groups["id"].Value, parseConfig.Config, parseConfig.Depth + 1);
                return m_YouTubeParser.ParseUrl(pc);
            }
	        return EmptyParseResult();
        }

        private string GetThumbnail(string content)
        {
            return FindStringBetween(content, "og:image\" content=\"", "\"");
        }

        private string GetTitle(string content)
        {
            // Falls back to the fixed title "Break video" when the page has no title.
            if (DefaultParser.GetTitle(content) != null)
            {
                return FixTitle(DefaultParser.GetTitle(content));
            }
            else
            {
                return "Break video";
            }

        }

        private List<VideoLink> GetVideoLinks(string content)
        {
            var result = new List<VideoLink>();
            // Every match is added without de-duplication, so a URL that appears twice in the page
            // yields two links.
            var matches = Regex.Matches(content, "\"url\"\\s*:\\s*\"(?<link>http[^\"]+\\.mp4[^\"]*)\"");
            foreach (Match match in matches)
            {
                // Each link is reported as mp4 at height 480 with audio 128, whatever the file's
                // real quality.
                result.Add(new VideoLink(match.Groups["link"].Value, new FormatInfo("mp4", 480, 128)));
            }
            return result;
        }
        private int ConvertQuality(int q)
        {
            // Maps 220 to 0 and returns every other value unchanged.
            if (q == 220) //360
            {
                return 0;
            }
            return q;
        }
        private int CalculateBitrate(int quality)
        {
            // Checked before the range tests, so 220 gives 48 rather than the 22 that other values
            // below 300 give. Similarly, 350 gives 48, 650 gives 96 and 700 or more gives 128.
            if (quality == 220) //360
            {
                return 48;
            }
            if (quality < 300)
            {
                return 22;
            }
            if (quality < 400)
            {
                return 48;
            }
            if (quality < 700)
            {
                return 96;
            }
            return 128;
        }

        public override string GetSource()
        {
            return "Break";
        }


        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.NotNeeded, "", "", "");
        }

        public override ParserId GetParserId()
        {
            return ParserId.Break;
        }

        public virtual string GetId(string Url)
        {
            // Returns the text after the last marker, e.g. ".../break.com/video/funny-clip-123"
            // gives "funny-clip-123"; a URL with neither marker comes back whole.
            return Url.Split(new string[] { "break.com/video/", "break.com/embed/" }, StringSplitOptions.RemoveEmptyEntries).Last();
        }
    }
}
