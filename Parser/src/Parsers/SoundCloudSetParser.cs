/*
 * Turns a SoundCloud set (playlist) page into a PlaylistParserResult. ParserContent first makes
 * sure a client id is known, using the SoundCloudParser it was given, which holds that id as
 * shared state. It then cuts the embedded "tracks" JSON array out of the page by scanning brackets
 * and collects the track ids. Full track details are fetched from the API in batches of 50 through
 * GetTracks. Finally it takes the set title and cover image from the page markup.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;
using System;
using System.Collections.Generic;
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
            // Keeps the text before the first '|', trimmed, so "My Set | Artist" becomes "My Set".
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
            // The client id is looked up only when the shared parser has none yet. If the page
            // does not yield one either, the result is empty.
            if (soundCloudParser.GetClientId() == null)
            {
                if (!soundCloudParser.FindClientId(parseConfig.PageContent))
                {
                    return EmptyParseResult();
                }
            }
            int bracketDepth = 1;
            // IndexOf returns -1 when the marker is absent, which makes tracksStart 9, so the test
            // below detects that case. Otherwise tracksStart points just past the opening '['.
            int tracksStart = parseConfig.PageContent.IndexOf("\"tracks\":[") + 10;
            if (tracksStart < 10)
            {
                return EmptyParseResult();
            }
            int pos = tracksStart;
            bool inString = false;
            // Depth starts at 1 for the '[' already skipped. Brackets inside JSON strings are
            // ignored through inString. A backslash inside a string skips the next character, so
            // an escaped quote does not end the string. When the loop stops, pos is one past the
            // matching ']'.
            while (bracketDepth > 0)
            {
                if (inString && parseConfig.PageContent[pos] == '\\')
                {
                    pos++;
                }
                else if (parseConfig.PageContent[pos] == '"')
                {
                    inString = !inString;
                }
                else if (!inString && parseConfig.PageContent[pos] == '[')
                {
                    bracketDepth++;
                }
                else if (!inString && parseConfig.PageContent[pos] == ']')
                {
                    bracketDepth--;
                }
                pos++;
            }
            // Puts back the '[' that tracksStart skipped. The substring already ends with the
            // closing ']', so for page text "tracks":[{..},{..}] the parsed input is [{..},{..}].
            JContainer tracks = JsonConvert.DeserializeObject("[" + parseConfig.PageContent.Substring(tracksStart, pos - tracksStart)) as JContainer;

            List<PlaylistVideo> videos = new List<PlaylistVideo>();
            List<string> trackIds = new List<string>();
            foreach (JToken item in tracks)
            {
                // Entries whose kind is not "track", or that have no kind, are skipped.
                if (item["kind"] != null && item["kind"].ToString() == "track")
                {
                    trackIds.Add(item["id"].ToString());
                    // Flushes every 50 ids, so 120 tracks give requests of 50 and 50, and the
                    // remaining 20 are sent after the loop.
                    if (trackIds.Count % 50 == 0)
                    {
                        videos.AddRange(GetTracks(trackIds));
                        trackIds.Clear();
                    }
                }
            }
            if (trackIds.Count > 0)
            {
                videos.AddRange(GetTracks(trackIds));
            }
            string title = FixTitle(DefaultParser.GetTitle(parseConfig.PageContent));
            string image = FindStringBetween(parseConfig.PageContent, "og:image\" content=\"", "\"");
            // When the page has no og:image value, the first track's artwork is used instead.
            if (string.IsNullOrEmpty(image) && videos.Count > 0)
            {
                image = videos[0].Image;
            }
            return new PlaylistParserResult(videos, title, GetSource(), image, AuthenticationManager.AuthenticationNeededReason.None, parseConfig.Url);
        }

        /// <summary>
        /// Sends one API request for all the ids, joined with commas and URL-encoded. The matches
        /// are then reordered to follow the order of ids, without relying on the response order.
        /// Ids with no matching track, or whose track has no permalink_url, are left out. The
        /// nested loop does at most 50 by 50 comparisons per batch.
        /// </summary>
        private List<PlaylistVideo> GetTracks(List<string> ids)
        {
            string joinedIds = string.Join(",", ids);
            string json = RetrieveURL($"https://api-v2.soundcloud.com/tracks?ids={HttpUtility.UrlEncode(joinedIds)}&client_id={soundCloudParser.GetClientId()}&%5Bobject%20Object%5D=&app_version=1584522397&app_locale=en");
            List<PlaylistVideo> videos = new List<PlaylistVideo>();
            JContainer tracks = JsonConvert.DeserializeObject(json) as JContainer;
            foreach (string id in ids)
            {
                foreach (JToken track in tracks)
                {
                    if (track["permalink_url"] != null && track["id"].ToString() == id)
                    {
                        // The duration is passed as an empty string. The artist comes from the
                        // track's user.username.
                        videos.Add(new PlaylistVideo(track["title"].ToString(), track["permalink_url"].ToString(), "", track["artwork_url"].ToString(), track["user"]["username"].ToString()));
                        break;
                    }
                }
            }
            return videos;
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);
            // Browser-like headers with gzip/deflate decompression, applied on top of the base
            // headers.
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticationManager.AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }

        public override bool IsFormatSupported(string format)
        {
            // Every format except "mp4" is reported as supported.
            return format != "mp4";
        }

        public override ParserId GetParserId()
        {
            return ParserId.SoundCloudSet;
        }
    }
}
