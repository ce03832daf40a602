using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using AuthenticationManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// A YouKu (or Tudou) video: the video id of the link asked of YouKu's ups API, one link per stream.
    /// </summary>
    public class YouKuParser : ParserBase
    {
        public YouKuParser(AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        public override bool IsUrlSupported(string Url)
        {
            return base.IsUrlSupported(Url) && Url.ToLower().Contains("youku.com/");
        }

        public override bool IsTitleSupported(string title)
        {
            // Only titles carrying this suffix are claimed.
            return title.Contains("—优酷网");
        }

        public override string FixTitle(string title)
        {
            // Keeps the text before the first "—在线播放". Because of RemoveEmptyEntries, a title that
            // starts with the separator yields the text after it.
            return title.Split(new string[] { "—在线播放" }, StringSplitOptions.RemoveEmptyEntries)[0];
        }

        public override string GetSource()
        {
            return "YouKu";
        }

        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.None, "");
        }

        /// <summary>
        /// The video id: "XMTIzNDU2" of v.youku.com/v_show/id_XMTIzNDU2.html or video.tudou.com/v/XMTIzNDU2.html.
        /// </summary>
        public override string GetId(string Url)
        {
            // The first "id_" or "/v/" decides the id. Its characters are limited to letters,
            // digits and '='. A link with neither gives "".
            return Regex.Match(Url, "(id_|/v/)(?<id>[0-9a-zA-Z=]+)").Groups["id"].Value;
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            string utid;
            HttpWebRequest cnaReq = (HttpWebRequest)WebRequest.Create("https://log.mmstat.com/eg.js");
            AddSourceSpecificHeaders(cnaReq);
            using (WebResponse response = cnaReq.GetResponse())
            {
                // The ETag of the eg.js answer, stripped of its quotes, is sent as utid. An answer
                // without an ETag throws a NullReferenceException here.
                utid = response.Headers["ETag"].Trim('"');
            }
            // client_ts is the current time in Unix seconds. The id and utid are URL-encoded,
            // because the id may contain '='.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://ups.youku.com/ups/get.json?vid=" + HttpUtility.UrlEncode(GetId(parseConfig.Url)) + "&ccode=0532&client_ip=192.168.1.1&utid=" + HttpUtility.UrlEncode(utid) + "&client_ts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            AddSourceSpecificHeaders(req);
            req.Referer = parseConfig.Url;
            JToken data = JsonConvert.DeserializeObject<JObject>(GetResponse(req))["data"];
            List<VideoLink> links = new List<VideoLink>();
            foreach (JToken stream in data["stream"])
            {
                // A stream's segs are its files in playback order. Each one becomes one URL of the
                // same link.
                List<string> urls = stream["segs"].Select(seg => seg["cdn_url"].ToString()).ToList();
                // A stream_type starting with "flv" gives flv. Every other type gives mp4.
                links.Add(new VideoLink(urls, new FormatInfo(stream["stream_type"].ToString().StartsWith("flv") ? "flv" : "mp4", (int)stream["height"], 128, false, false)));
            }
            JToken video = data["video"];
            // "seconds" may hold a fraction. It is parsed with the invariant culture and then
            // truncated, so "123.45" gives 123 on any locale.
            return new VideoParseResult(null, links, GetSource(), video["title"].ToString(), (int)double.Parse(video["seconds"].ToString(), CultureInfo.InvariantCulture), video["logo"].ToString(), video["username"].ToString(), AuthenticationNeededReason.None, parseConfig.Url);
        }
    }
}
