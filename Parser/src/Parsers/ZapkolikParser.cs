using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// A zapkolik.com video page (www.zapkolik.com/video/name-123): its meta tags name the mp4 file.
    /// </summary>
    public class ZapkolikParser : ParserBase
    {
        public ZapkolikParser(AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        public override bool IsUrlSupported(string Url)
        {
            // The lowercased copy makes the host and path check case-insensitive.
            return base.IsUrlSupported(Url) && Url.ToLower().Contains("zapkolik.com/video/");
        }

        public override bool IsTitleSupported(string title)
        {
            return title.EndsWith(" - Zapkolik");
        }

        public override string FixTitle(string title)
        {
            return title.Replace(" - Zapkolik", "");
        }

        public override string GetSource()
        {
            return "Zapkolik";
        }

        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.None, "");
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            string height = GetMeta(parseConfig.PageContent, "twitter:player:height");
            List<VideoLink> links = new List<VideoLink>();
            // A missing height meta tag means 360. A height that is not a number makes int.Parse
            // throw.
            links.Add(new VideoLink(GetMeta(parseConfig.PageContent, "twitter:player:stream"), new FormatInfo("mp4", height == "" ? 360 : int.Parse(height), 128, false, false)));
            return new VideoParseResult(null, links, GetSource(), GetMeta(parseConfig.PageContent, "og:title"), Utils.ParseInt(GetMeta(parseConfig.PageContent, "video:duration")), GetMeta(parseConfig.PageContent, "og:image"), "", AuthenticationNeededReason.None, parseConfig.Url);
        }

        /// <summary>
        /// The content of the page's meta tag of that name or property, "" when there is none.
        /// </summary>
        private static string GetMeta(string pageContent, string name)
        {
            // The pattern matches only name or property written before content, with double quotes
            // and single spaces. Any other attribute order gives no match.
            Match m = Regex.Match(pageContent, "<meta (name|property)=\"" + Regex.Escape(name) + "\" content=\"(?<content>[^\"]*)\"");
            // A failed match has an empty group, so this returns "". Entities such as &amp; are
            // decoded.
            return WebUtility.HtmlDecode(m.Groups["content"].Value);
        }
    }
}
