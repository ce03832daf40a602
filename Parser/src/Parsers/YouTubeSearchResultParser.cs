using System;
using System.Collections.Generic;
using System.IO;
using AuthenticationManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// Turns a search text into YouTube's search results: one PlaylistVideo per video found.
    /// </summary>
    public class YouTubeSearchResultParser : ParserBase
    {
        public YouTubeSearchResultParser(AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        public override bool IsTitleSupported(string title)
        {
            return false;
        }

        public override string FixTitle(string title)
        {
            return title;
        }

        public override string GetSource()
        {
            return "YouTube";
        }

        public override ParseResult EmptyParseResult()
        {
            return new PlaylistParserResult(new List<PlaylistVideo>(), "", GetSource(), "", AuthenticationNeededReason.None, "");
        }

        public override bool IsPlaylist(string Url)
        {
            return true;
        }

        /// <summary>
        /// parseConfig.Url is the search text.
        /// </summary>
        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            // The search text is escaped so spaces, '&' and '#' stay inside the query; for example
            // "a b&c" becomes "a%20b%26c".
            ParseConfig searchConfig = new ParseConfig("https://www.youtube.com/results?search_query=" + Uri.EscapeDataString(parseConfig.Url), parseConfig.Config, parseConfig.Depth);
            ParseResult result = base.ParseUrl(searchConfig);
            // The result is titled with the search text itself, not with anything read from the
            // results page.
            result.Title = parseConfig.Url;
            return result;
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            List<PlaylistVideo> videos = new List<PlaylistVideo>();
            int index = parseConfig.PageContent.IndexOf("ytInitialData");
            // Parsing starts at the first '{' after the ytInitialData marker. JToken.ReadFrom
            // stops after one complete JSON value, so the script text that follows it is never
            // read.
            index = index < 0 ? -1 : parseConfig.PageContent.IndexOf('{', index);
            if (index >= 0)
            {
                JToken data = JToken.ReadFrom(new JsonTextReader(new StringReader(parseConfig.PageContent.Substring(index))));
                // The recursive path finds video entries at any depth, so they are found however
                // the page nests its sections.
                foreach (JToken video in data.SelectTokens("$..videoRenderer"))
                {
                    JToken title = video["title"];
                    JArray thumbnails = video.SelectToken("thumbnail.thumbnails") as JArray;
                    // The title comes from simpleText or, failing that, from the first run's text.
                    // A missing length, thumbnail or owner becomes "", and the last thumbnail
                    // listed is the one used.
                    videos.Add(new PlaylistVideo((string)(title["simpleText"] ?? title.SelectToken("runs[0].text")), "https://www.youtube.com/watch?v=" + (string)video["videoId"],
                        (string)video.SelectToken("lengthText.simpleText") ?? "", thumbnails != null && thumbnails.Count > 0 ? (string)thumbnails.Last["url"] : "",
                        (string)video.SelectToken("ownerText.runs[0].text") ?? ""));
                }
            }
            // The first video's image stands for the whole list; an empty list gives "".
            return new PlaylistParserResult(videos, "", GetSource(), videos.Count > 0 ? videos[0].Image : "", AuthenticationNeededReason.None, parseConfig.Url);
        }
    }
}
