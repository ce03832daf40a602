/*
 * Turns a bilibili video or episode page into a video parse result whose links are separate
 * video-only and audio-only streams. ParserContent reads the page title, the og:image thumbnail
 * and the player JSON assigned to window.__playinfo__. When that JSON has no data.dash, it calls
 * the playurl API instead, using the BV id from the URL and the first cid found in the page. Each
 * dash video entry becomes an mp4 link with audio quality -1, and each audio entry an m4a link
 * with height 0; VideoTask uses these markers to tell streams apart and pair them.
 * AddSourceSpecificHeaders gives every request browser-like headers.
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
using System.IO;
using System.Net.Cache;
using AuthenticationManager;
using Parser.Tasks.Config;
using System.Web;

namespace Parser.Parsers
{
    public class BilibiliParser : ParserBase
    {
        public BilibiliParser(AuthenticatorBase authenticator) : base(authenticator) { }
        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.NotNeeded, "", "", "");
        }

        public override string FixTitle(string title)
        {
            // Strips the site suffix in either spelling, so "Clip_bilibili" becomes "Clip".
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
            // Accepts only single-video pages and bangumi /play/ep episode pages; season /play/ss
            // pages are matched by BilibiliPlaylistParser.
            return base.IsUrlSupported(Url) && (Url.Contains("bilibili.com/video/") || Url.Contains("bilibili.com/bangumi/play/ep"));
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req) //bilibili
        {
            base.AddSourceSpecificHeaders(req);

            // Enables transparent gzip/deflate decoding so the regexes below run on plain text
            // rather than compressed bytes.
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }
        private string getFastestBaseUrl(JObject jParts)
        {
            List<string> urls = new List<string>();//视频和音频各自的baseurl和backupurl
            urls.Add(jParts["base_url"].ToString());
            urls.Add(jParts["baseUrl"].ToString());
            foreach (string url in jParts["backup_url"])
            {
                urls.Add(url);
            }
            foreach (var url in urls)
            {
                if (!Regex.Match(url, "https://[^/]*:[\\d]+/").Success)
                {
                    return url;
                }
            }
            return null;
        }
        private JObject GetVideoJson(string content)
        {
            // The lazy capture stops at the first ";(function" or "</script>", so only the
            // assigned object literal is deserialized; a non-object top level yields null through
            // the as-cast.
            var matchJson = Regex.Match(content, "window.__playinfo__=(?<json>.*?)(;\\(function|</script>)");
            if (matchJson.Success)
            {
                return JsonConvert.DeserializeObject(matchJson.Groups["json"].Value) as JObject;
            }
            return null;
        }
        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            string title = FixTitle(DefaultParser.GetTitle(parseConfig.PageContent));
            int duration = 0;

            string thumbnail = "";
            var matchPicture = Regex.Match(parseConfig.PageContent, "<meta[^>]*property=\"og:image\"[^>]*content=\"(?<image>[^\"]*)\"");
            if (matchPicture.Success)
            {
                thumbnail = WebUtility.HtmlDecode(matchPicture.Groups["image"].Value);
            }

            JObject json = GetVideoJson(parseConfig.PageContent);
            // Falls back to the API whenever the embedded JSON is absent or lacks data.dash.
            if (json == null || json["data"] == null || json["data"]["dash"] == null)
            {
                json = RetrieveDataViaApi(parseConfig);
            }
            // Checked again because the API path can also return null or JSON without dash.
            if (json != null && json["data"] != null && json["data"]["dash"] != null)
            {
                var jVideos = json["data"]["dash"]["video"] as JArray;
                List<VideoLink> links = new List<VideoLink>();
                if (jVideos != null)
                {

                    foreach (JObject jVideo in jVideos)
                    {
                                string link = getFastestBaseUrl(jVideo);
                                if (link != null)
                                {
                                    int vHeight = int.Parse(jVideo["height"].ToString());
                                    // Audio quality -1 marks a video-only stream;
                                    // VideoTask.FindVideoByFormat treats such links as needing a
                                    // separate audio link.
                                    links.Add(new VideoLink(link, new FormatInfo("mp4", vHeight, -1, false, false), 0, parseConfig.Url, false, null));
                                }
                            }
                }
                var jAudios = json["data"]["dash"]["audio"] as JArray;
                if (jAudios != null)
                {
                    foreach (JObject jAudio in jAudios)
                    {
                        string link = getFastestBaseUrl(jAudio);
                        if (link != null)
                        {
                            // Integer division by 1000, e.g. a bandwidth of 132084 gives 132,
                            // which FindAudioByFormat compares against its target quality.
                            int audioQuality = int.Parse(jAudio["bandwidth"].ToString()) / 1000;
                            // Height 0 marks the link as audio-only, the only kind
                            // FindAudioByFormat considers; m4a is accepted there for mp4 targets.
                            links.Add(new VideoLink(link, new FormatInfo("m4a", 0, audioQuality, false, false), 0, parseConfig.Url, false, null));
                        }
                    }
                }

                if (json["data"]["timelength"] != null)
                {
                    // Divided by 1000 with truncation, e.g. a timelength of 185320 gives a
                    // duration of 185.
                    duration = int.Parse(json["data"]["timelength"].ToString()) / 1000;
                }

                return new VideoParseResult(null, links, GetSource(), title, duration, thumbnail, "", AuthenticationNeededReason.NotNeeded, parseConfig.Url, "", "");
            }

            // Reached when neither the page nor the API yielded dash data.
            return EmptyParseResult();
        }

        /// <summary>
        /// get data via API
        /// </summary>
        /// <param name="parseConfig"></param>
        /// <returns></returns>
        private JObject RetrieveDataViaApi(ParseConfig parseConfig)
        {
            // The BV id comes from the URL, while the cid is the first "cid": number anywhere in
            // the page content.
            Match matchBvid = Regex.Match(parseConfig.Url, "(?<bvid>BV[0-9A-Za-z]+)");
            Match matchCid = Regex.Match(parseConfig.PageContent, "\"cid\"\\s*:\\s*(?<cid>\\d+)");
            if (matchBvid.Success && matchCid.Success)
            {
                string apiUrl = "https://api.bilibili.com/x/player/playurl?bvid=" + matchBvid.Groups["bvid"].Value + "&cid=" + matchCid.Groups["cid"].Value + "&qn=0&fnval=16&fourk=1";
                JObject json;
                try
                {
                    // Any failure, whether in the request or the JSON parse, is caught and turned
                    // into null, so ParserContent falls back to EmptyParseResult.
                    json = JsonConvert.DeserializeObject(RetrieveURL(apiUrl)) as JObject;
                }
                catch
                {
                    json = null;
                }
                
                return json;
            }
            return null;
        }

        /// <summary>
        /// Builds a query string, signs it with the MD5 of the query plus a secret, and reads the
        /// first durl entry into one link with audio quality 128; its length divided by 1000 goes
        /// to duration. quality is appended verbatim after "&amp;", so it must already be a
        /// key=value fragment. When the command line contains --writelogs, the request URL and the
        /// raw response are appended to a DebugLog.txt under the application data folder.
        /// </summary>
        private VideoLink RetrieveHdViaApi(string cid, string format, int height, string quality, string url, out int duration)
        {
            //新接口需要的加密算法,app_key和secret均为定值，直接写进来，减少访问了
            
            string parms = "appkey=YOUR_APP_KEY&cid="+cid+"&otype=json&"+ quality;
            string sign = Configuration.GlobalConfiguration.MD5(parms + "YOUR_APP_SECRET");
            if (Environment.CommandLine.Contains("--writelogs"))
            {
                File.AppendAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\YouTubeTalmeZo\\DebugLog.txt", "Url:http://interface.bilibili.com/v2/playurl?" + parms + "&sign=" + sign + Environment.NewLine);
            }
            string responseString = RetrieveURL("http://interface.bilibili.com/v2/playurl?" + parms + "&sign=" + sign);
            if (Environment.CommandLine.Contains("--writelogs"))
            {
                File.AppendAllText(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\YouTubeTalmeZo\\DebugLog.txt", "Content:" + responseString + Environment.NewLine);
            }
            JObject json = JsonConvert.DeserializeObject(responseString) as JObject;
            duration = int.Parse(json["durl"][0]["length"].ToString()) / 1000;
            return new VideoLink(json["durl"][0]["url"].ToString(), new FormatInfo(format, height, 128, false, false), 0, url, false, null);
        }

    }
}
