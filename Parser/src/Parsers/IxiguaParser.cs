/*
 * Builds a list of downloadable formats for an ixigua.com video page. ParseUrl only continues when
 * the authenticator reports logged_in_as_none. ParserContent reads the JSON assigned to
 * window._SSR_HYDRATED_DATA in a script tag and adds the numbered video_N entries as mp4 links. It
 * then adds the DASH video-only and audio-only streams, including the 120fps set. Every stream URL
 * in that JSON is Base64-encoded UTF-8 and goes through DecodeUrl. The title, thumbnail and
 * duration come from the page's title and meta tags.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;
using Configuration;
using History;

namespace Parser.Parsers
{
    public class IxiguaParser : ParserBase
    {
        public IxiguaParser(AuthenticationManager.AuthenticatorBase authenticator) : base(authenticator)
        {

        }

        public override bool IsTitleSupported(string title)
        {
            // Case-sensitive match on the site name that appears in page titles. FixTitle strips
            // the same name when it follows " - ".
            return title.Contains("西瓜视频");
        }

        public override bool IsUrlSupported(string Url)
        {
            return Regex.Match(Url, @"ixigua.com/\d+").Success;
        }

        public override string FixTitle(string title)
        {
            return title.Replace(" - 西瓜视频", "");
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);

            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticationManager.AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            // Any login state other than logged_in_as_none skips parsing and returns a
            // storyPrivate result that carries the URL.
            if(Authenticator.LoggedInState != AuthenticationManager.LoginStatus.logged_in_as_none)
            {
                return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationManager.AuthenticationNeededReason.storyPrivate, parseConfig.Url, true, "");
            }

            return base.ParseUrl(parseConfig);
        }

        public override string GetId(string Url)
        {
            // The id is the text between "ixigua.com/" and the first "?".
            return FindStringBetween(Url, "ixigua.com/", "?");
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // get video information
            Match m = Regex.Match(parseConfig.PageContent, @"<script[^>]*>window\._SSR_HYDRATED_DATA\s*=\s*(?<json>\{.*\})\s*</script>");

            // Without RegexOptions.Singleline, the JSON must sit on one line. The greedy capture
            // runs to the last '}' before the closing script tag.
            if (m.Success)
            {
                List<VideoLink> payload = new List<VideoLink>();
                JObject jsonItem = JsonConvert.DeserializeObject(m.Groups["json"].Value) as JObject;
                JObject videoRes = jsonItem["anyVideo"]["gidInformation"]["packerData"]["video"]["videoResource"] as JObject;
                JObject qualities = videoRes["normal"]["video_list"] as JObject;

                // Keys video_1, video_2 and so on are read until the first missing index. If the
                // list holds video_1 and video_3, only video_1 is taken. These links pass 128 as
                // the third FormatInfo value, while DASH video passes -1.
                for(int i=1;qualities["video_" + i] != null;i++)
                {
                    int height = (int)(qualities["video_" + i] as JObject)["vheight"];
                    string url = DecodeUrl(((qualities["video_" + i] as JObject)["main_url"]).ToString());

                    payload.Add(new VideoLink(url, new FormatInfo("mp4", height, 128)));
                }

                // The DASH lists are added after the plain mp4 entries. The 120fps set is flagged
                // as high frame rate.
                if(videoRes["dash"] != null && videoRes["dash"]["dynamic_video"] != null)
                {
                    AddDash(payload, videoRes["dash"]["dynamic_video"], false);
                }

                if(videoRes["dash_120fps"] != null && videoRes["dash_120fps"]["dynamic_video"] != null)
                {
                    AddDash(payload, videoRes["dash_120fps"]["dynamic_video"], true);
                }

                string image = FindImage(parseConfig.PageContent);

                int duration = FindDuration(parseConfig.PageContent);
                string title = FixTitle(DefaultParser.GetTitle(parseConfig.PageContent));

                return new VideoParseResult(null, payload, GetSource(), title, duration, image, "", AuthenticationManager.AuthenticationNeededReason.none, parseConfig.Url, "", "");
            }
            else
            {
                // Pages without the hydrated-data script produce the empty video result.
                return EmptyParseResult();
            }
        }

        void AddDash(List<VideoLink> payload, JToken dynamicVideo, bool highFrameRate)
        {
            // The dynamic_video_list and dynamic_audio_list arrays are both read, and each becomes
            // one link per entry. Video links carry the height and -1. Audio links are m4a with
            // height 0.
            foreach(JToken videoObj in (dynamicVideo["dynamic_video_list"] as JArray))
            {
                int height = (int)videoObj["vheight"];
                string url = DecodeUrl(((videoObj["main_url"]).ToString()));
                payload.Add(new VideoLink(url, new FormatInfo("mp4", height, -1, false, highFrameRate)));
            }

            foreach (JToken audioObj in (dynamicVideo["dynamic_audio_list"] as JArray))
            {
                // A fractional bitrate is rounded up. For example, 127.3 becomes 128.
                int bitrate = (int)Math.Ceiling((double)audioObj["bitrate"]);
                string url = DecodeUrl(((audioObj["main_url"]).ToString()));
                payload.Add(new VideoLink(url, new FormatInfo("m4a", 0, bitrate)));
            }
        }

        string FindImage(string html)
        {
            Match m = Regex.Match(html, @"<meta[^>]*""og:image""[^>]*content=""(?<image>[^""]*)""");

            if (m.Success)
            {
                // HTML entities in the attribute are decoded, for example "&amp;" becomes "&".
                return HttpUtility.HtmlDecode(m.Groups["image"].Value);
            }
            else
            {
                return "";
            }
        }

        int FindDuration(string html)
        {
            // Only an all-digit content value matches. Without one, the duration is 0.
            Match m = Regex.Match(html, @"<meta[^>]*video:duration[^>]*content=""(?<duration>\d+)""");

            if (m.Success)
            {
                return int.Parse(m.Groups["duration"].Value);
            }
            else
            {
                return 0;
            }
        }

        string DecodeUrl(string encodedUrl)
        {
            // Invalid Base64 makes Convert.FromBase64String throw a FormatException, which is not
            // caught here.
            byte[] content = Convert.FromBase64String(encodedUrl);

            return Encoding.UTF8.GetString(content);
        }

        public override string GetSource()
        {
            return "ixigua";
        }

        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationManager.AuthenticationNeededReason.none, "", "", "");
        }
    }
}
