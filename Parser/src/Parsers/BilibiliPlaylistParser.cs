/*
 * Turns a bilibili bangumi season page (/play/ss) into a playlist of its episodes. ParserContent
 * reads the title and og:image thumbnail the same way BilibiliParser does, then parses the JSON
 * assigned to __INITIAL_STATE__. It maps each epList entry to a PlaylistVideo whose URL is the
 * /play/ep episode page that BilibiliParser accepts. Without that JSON, it returns the empty
 * playlist result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Parser.Parsers.Base;
using System.Text.RegularExpressions;
using System.Net.Security;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using History;
using Configuration;
using System.Net.Cache;
using AuthenticationManager;
using System.Web;

namespace Parser.Parsers
{
    public class BilibiliPlaylistParser : ParserBase
    {
        public BilibiliPlaylistParser(AuthenticatorBase authenticator) : base(authenticator) { }
        public override bool IsPlaylist(string Url)
        {
            // Every URL this parser accepts is a season page, so it always reports a playlist.
            return true;
        }
        public override ParseResult EmptyParseResult()
        {
            return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationNeededReason.NotNeeded, "", true, "", false);
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req) //bilibili
        {
            base.AddSourceSpecificHeaders(req);

            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }
        public override string FixTitle(string title)
        {
            return title.Replace("_bilibili", "").Replace("_哔哩哔哩", "");
        }

        public override string GetSource()
        {
            return "bilibili";
        }
        public override bool IsTitleSupported(string title)
        {
            return title.Contains("_bilibili") || title.Contains("_哔哩哔哩");
        }
        public override bool IsUrlSupported(string Url)
        {
            return base.IsUrlSupported(Url) && Url.Contains("bilibili.com/bangumi/play/ss");
        }
        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {

            string title = FixTitle(DefaultParser.GetTitle(parseConfig.PageContent));
            string thumbnail = "";
            var matchPicture = Regex.Match(parseConfig.PageContent, "<meta[^>]*property=\"og:image\"[^>]*content=\"(?<image>[^\"]*)\"");
            if (matchPicture.Success)
            {
                thumbnail = WebUtility.HtmlDecode(matchPicture.Groups["image"].Value);
            }
            List<PlaylistVideo> videos = new List<PlaylistVideo>();
            // The greedy capture runs to the last ";(function" on the same line, since "." does
            // not cross newlines.
            var matchList = Regex.Match(parseConfig.PageContent, "__INITIAL_STATE__=(?<json>.*);\\(function");
            if (matchList.Success)
            {
                JObject json = JsonConvert.DeserializeObject(matchList.Groups["json"].Value) as JObject;
                foreach (JObject obj in json["epList"])
                {
                    var picture = obj["cover"].ToString();
                    // Protocol-relative covers such as "//host/a.jpg" get an https: scheme so they
                    // can be fetched directly.
                    if (picture != null && picture.StartsWith("//"))
                    {
                        picture = "https:" + picture;
                    }
                    
                    videos.Add(new PlaylistVideo(obj["titleFormat"]?.ToString() + " - " + obj["longTitle"]?.ToString() , "https://www.bilibili.com/bangumi/play/ep" + obj["id"].ToString() + "/", "", picture, ""));
                }

                return new PlaylistParserResult(videos, title, GetSource(), thumbnail, AuthenticationNeededReason.NotNeeded, parseConfig.Url, true, "", false);
            }
            return EmptyParseResult();
        }

    }
}
