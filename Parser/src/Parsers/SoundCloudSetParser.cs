using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;

namespace Parser.Parsers
{
    public class SoundCloudSetParser : ParserBase
    {
        private SoundCloudParser soundCloudParser;

        public SoundCloudSetParser(AuthenticationManager.AuthenticatorBase authenticator, SoundCloudParser soundCloudParser) : base(authenticator)
        {
            this.soundCloudParser = soundCloudParser;
        }

        public override bool IsUrlSupported(string Url)
        {
            return base.IsUrlSupported(Url) && Url.Split(new string[] { "soundcloud.com/" }, StringSplitOptions.None).Length > 1 && Url.Split('?')[0].Split(new string[] { "/sets/" }, StringSplitOptions.None).Length > 1;
        }


        public override bool IsTitleSupported(string title)
        {
            return title.Contains(" | ");
        }

        public override string FixTitle(string title)
        {
            return title.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        }

        public override bool IsPlaylist(string Url)
        {
            return true;
        }

        public override string GetSource()
        {
            return "SoundCloud";
        }

        public override ParseResult EmptyParseResult()
        {
            return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationManager.AuthenticationNeededReason.None, "");
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            if (soundCloudParser.GetClientId() == null)
            {
                if (!soundCloudParser.FindClientId(parseConfig.PageContent))
                {
                    return EmptyParseResult();
                }
            }
            int num = 1;
            int num2 = parseConfig.PageContent.IndexOf("\"tracks\":[") + 10;
            if (num2 < 10)
            {
                return EmptyParseResult();
            }
            int num3 = num2;
            bool inString = false;
            while (num > 0)
            {
                if (inString && parseConfig.PageContent[num3] == '\\')
                {
                    num3++;
                }
                else if (parseConfig.PageContent[num3] == '"')
                {
                    inString = !inString;
                }
                else if (!inString && parseConfig.PageContent[num3] == '[')
                {
                    num++;
                }
                else if (!inString && parseConfig.PageContent[num3] == ']')
                {
                    num--;
                }
                num3++;
            }
            JContainer jContainer = JsonConvert.DeserializeObject("[" + parseConfig.PageContent.Substring(num2, num3 - num2)) as JContainer;

            List<PlaylistVideo> list = new List<PlaylistVideo>();
            List<string> list2 = new List<string>();
            foreach (JToken item in jContainer)
            {
                if (item["kind"] != null && item["kind"].ToString() == "track")
                {
                    list2.Add(item["id"].ToString());
                    if (list2.Count % 50 == 0)
                    {
                        list.AddRange(GetTracks(list2));
                        list2.Clear();
                    }
                }
            }
            if (list2.Count > 0)
            {
                list.AddRange(GetTracks(list2));
            }
            string title = FixTitle(DefaultParser.GetTitle(parseConfig.PageContent));
            string image = FindStringBetween(parseConfig.PageContent, "og:image\" content=\"", "\"");
            if (string.IsNullOrEmpty(image) && list.Count > 0)
            {
                image = list[0].Image;
            }
            return new PlaylistParserResult(list, title, GetSource(), image, AuthenticationManager.AuthenticationNeededReason.None, parseConfig.Url);
        }

        private List<PlaylistVideo> GetTracks(List<string> ids)
        {
            string value = string.Join(",", ids.Select((string id) => id.ToString()).ToArray());
            string json = RetrieveURL($"https://api-v2.soundcloud.com/tracks?ids={HttpUtility.UrlEncode(value)}&client_id={soundCloudParser.GetClientId()}&%5Bobject%20Object%5D=&app_version=1584522397&app_locale=en");
            List<PlaylistVideo> list = new List<PlaylistVideo>();
            JContainer jContainer = JsonConvert.DeserializeObject(json) as JContainer;
            foreach (string item in ids)
            {
                foreach (JToken item2 in jContainer)
                {
                    if (item2["permalink_url"] != null && item2["id"].ToString() == item)
                    {
                        list.Add(new PlaylistVideo(item2["title"].ToString(), item2["permalink_url"].ToString(), "", item2["artwork_url"].ToString(), item2["user"]["username"].ToString()));
                        break;
                    }
                }
            }
            return list;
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

        public override bool IsFormatSupported(string format)
        {
            return format != "mp4";
        }

        public override ParserId GetParserId()
        {
            return ParserId.SoundCloudSet;
        }
    }
}
