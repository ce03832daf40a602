/*
 * Extracts one downloadable video link from a TikTok video page. The request carries browser-like
 * headers. ParserContent finds the page's embedded JSON state in one of several script tags, or
 * else in a window assignment. It then reaches the item structure through whichever of three
 * layouts is present and builds a VideoParseResult with a single mp4 link. HandleParseException
 * reports not-found, timeout and receive failures as a Private result instead of passing them to
 * the base handler.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Parser.Parsers
{
    public class TiktokParser : ParserBase
    {
        public TiktokParser(AuthenticationManager.AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        public override bool IsTitleSupported(string title)
        {
            return true;
        }

        public override bool IsUrlSupported(string Url)
        {
            // Accepts full video URLs such as "tiktok.com/@user/video/123" and short links such as
            // "tiktok.com/t/abc".
            return Regex.Match(Url, "tiktok.com/@[^/]*/video/\\d+").Success || Regex.Match(Url, "tiktok.com/t/[^/]+").Success;
        }

        public override string FixTitle(string title)
        {
            return title;
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,image/avif,image/webp,image/apng,*/*;q=0.8,application/signed-exchange;v=b3;q=0.7";
            req.UserAgent = AuthenticationManager.AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.9");
            req.Headers.Set("sec-ch-ua", "\"Chromium\";v=\"134\", \"Not:A-Brand\";v=\"24\", \"Google Chrome\";v=\"134\"");
            req.Headers.Set("sec-ch-ua-mobile", "?0");
            req.Headers.Set("sec-ch-ua-platform", "\"Windows\"");
            req.Headers.Set("Sec-Fetch-Site", "none");
            req.Headers.Set("Sec-Fetch-Mode", "navigate");
            req.Headers.Set("Sec-Fetch-User", "?1");
            req.Headers.Set("Sec-Fetch-Dest", "document");
            req.Headers.Set("Upgrade-Insecure-Requests", "1");
            // A 5-second timeout applies whenever the authenticator is not Disconnected; otherwise
            // the request keeps its default timeout.
            if (Authenticator.LoggedInState != AuthenticationManager.LoginStatus.Disconnected)
            {
                req.Timeout = 5000;
            }
            req.KeepAlive = true;
        }

        public override ParseResult HandleParseException(Exception e, string url, string lastUrl)
        {
            if (e is WebException)
            {
                WebException ex = (WebException)e;
                // A 404 is recognised from the exception message text. In these cases the result
                // is an empty PlaylistParserResult marked Private and carrying the requested url.
                if ((ex.Status == WebExceptionStatus.ProtocolError && ex.Message != null && ex.Message.Contains("404")) || ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.ReceiveFailure)
                {
                    return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationManager.AuthenticationNeededReason.Private, url);
                }
            }
            return base.HandleParseException(e, url, lastUrl);
        }

        public override string GetId(string Url)
        {
            // The id is the text between "video/" and "?", so ".../video/7123?lang=en" gives
            // "7123".
            return FindStringBetween(Url, "video/", "?");
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // The lazy body stops at the first '}' that is followed only by whitespace and
            // </script>. Because no Singleline option is set, '.' does not match a newline, so the
            // JSON must sit on one line to be captured.
            Match match = Regex.Match(parseConfig.PageContent, "<script[^>]*id=\"(__NEXT_DATA__|SIGI_STATE|__UNIVERSAL_DATA_FOR_REHYDRATION__)\"[^>]*>\\s*(?<json>\\{.*?\\})\\s*<\\/script>");
            JObject pageData;
            if (match.Success)
            {
                pageData = (JsonConvert.DeserializeObject(match.Groups["json"].Value) as JObject);
            }
            else
            {
                // Fallback for pages that assign window['SIGI_STATE']; the lazy match ends at the
                // first "};". With no match at all, the video is reported as Private.
                match = Regex.Match(parseConfig.PageContent, "window\\['SIGI_STATE'\\]=(?<json>\\{.*?});");
                if (!match.Success)
                {
                    return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationManager.AuthenticationNeededReason.Private, parseConfig.Url);
                }
                pageData = (JsonConvert.DeserializeObject(match.Groups["json"].Value) as JObject);
            }
            JObject itemStruct;

            // Three layouts are tried in order: props.pageProps.itemInfo.itemStruct; ItemModule
            // keyed by the id taken from ActualUrl; then
            // __DEFAULT_SCOPE__."webapp.video-detail".itemInfo.itemStruct. A missing key along the
            // chosen path throws.
            if (pageData["props"] != null)
            {
                itemStruct = (pageData["props"]["pageProps"]["itemInfo"]["itemStruct"] as JObject);
            }
            else if (pageData["ItemModule"] != null)
            {
                itemStruct = (pageData["ItemModule"][GetId(parseConfig.ActualUrl)] as JObject);
            } else
            {
                itemStruct = (pageData["__DEFAULT_SCOPE__"]["webapp.video-detail"]["itemInfo"]["itemStruct"] as JObject);
            }
            JObject video = itemStruct["video"] as JObject;
            int height = int.Parse(video["height"].ToString());
            int width = int.Parse(video["width"].ToString());
            // The shorter side becomes the quality value, so a 1080x1920 video is listed as 1080.
            int shortSide = Math.Min(height, width);
            string image = video["cover"].ToString();
            int dur = int.Parse(video["duration"].ToString());
            string title = itemStruct["desc"].ToString();
            List<VideoLink> list = new List<VideoLink>
            {
                new VideoLink(video["downloadAddr"].ToString(), new FormatInfo("mp4", shortSide, 128, false, false), 0, "https://www.tiktok.com/")
            };
            return new VideoParseResult(null, list, GetSource(), title, dur, image, "", AuthenticationManager.AuthenticationNeededReason.None, parseConfig.Url);
        }

        public override string GetSource()
        {
            return "TikTok";
        }

        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationManager.AuthenticationNeededReason.None, "");
        }
    }
}
