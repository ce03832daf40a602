/*
 * Turns an Instagram story URL into a playlist of the items in one story reel. ParseUrl returns an
 * ipBlocked result when InstagramParser.Blocked is set, and otherwise calls the optional
 * OnParseUrl callback before handing off to the base class. ParserContent reads the user id from
 * the page content and the story id from the URL. It then queries the reels_media API, sending the
 * page's APP_ID and the authenticator's csrftoken cookie, and maps each returned item to a
 * PlaylistVideo. The onlineMode flag decides whether photos become separate entries with dl=1
 * links or are packed into one combined photo entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Text.RegularExpressions;
using Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using History;
using Parser.Parsers.Base;
using Parser.Parsers.YouTubeParser;

namespace Parser.Parsers
{
    public class InstagramStoryParser : ParserBase
    {
        /// <summary>
        /// Set once by the constructor. When true, every item becomes its own entry and its
        /// download URL gets a dl=1 query parameter. When false, photos are appended to one
        /// delimited payload string instead.
        /// </summary>
        bool onlineMode;
        
        /// <summary>
        /// Optional hook. ParseUrl calls it with the page URL and an empty string before base
        /// parsing, and only when it is not blocked.
        /// </summary>
        public YouTubeParser.YouTubeParser.ParseUrlDelegate OnParseUrl;

        public InstagramStoryParser(AuthenticationManager.AuthenticatorBase authenticator, bool onlineMode) : base(authenticator)
        {
            this.onlineMode = onlineMode;
        }

        public override bool IsUrlSupported(string Url)
        {
            return base.IsUrlSupported(Url) && Url.ToLower().Contains("instagram.com/") && !Url.ToLower().Contains("cdninstagram.com/") && (Url.ToLower().Contains("/s/") || Url.ToLower().Contains("/stories/"));
        }

        public override string FixTitle(string title)
        {
            return title;
        }

        public override string GetSource()
        {
            return "Instagram";
        }

        public override bool IsPlaylist(string Url)
        {
            // Every URL is handled as a playlist, because ParserContent returns all items of the
            // first reel even when the URL names a single story item.
            return true;
        }

        public override bool IsTitleSupported(string title)
        {
            // Case-sensitive substring test on the page title.
            return title.Contains("Stories + Instagram");
        }

        public override ParseResult EmptyParseResult()
        {
            // Placeholder result with no videos, empty strings and no authentication reason.
            return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationManager.AuthenticationNeededReason.none, "", true, "");
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);

            // These values copy a desktop browser's top-level navigation request.
            // AddSourceSpecificHeaders is also called by RetrieveApiPage and RetrieveContinuation,
            // so those API calls carry the same headers.
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticationManager.AuthenticatorBase.GetDefaultUserAgent();
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.Headers.Set("sec-ch-ua", @""" Not A;Brand"";v=""8"", ""Chromium"";v=""126"", ""Google Chrome"";v=""126""");
            req.Headers.Set("sec-ch-ua-mobile", "?0");
            req.Headers.Set("sec-ch-ua-platform", "Windows");
            req.Headers.Set("sec-ch-prefers-color-scheme", "light");
            req.Headers.Set("Upgrade-Insecure-Requests", "1");
            req.Headers.Set("Sec-Fetch-Site", "none");
            req.Headers.Set("Sec-Fetch-Mode", "navigate");
            req.Headers.Set("Sec-Fetch-User", "?1");
            req.Headers.Set("Sec-Fetch-Dest", "document");
        }

        string GetHighlightsVideoId(string html)
        {
            Match m = Regex.Match(html, "<meta[^>]+property=\"og:url\"[^>]+content=\"https://www.instagram.com/stories/[^\"]*highlights/(?<id>[\\d]+)/\"");

            if (m.Success)
            {
                return m.Groups["id"].Value;
            }

            return null;
        }

        string GetStoryId(string html)
        {
            // The argument is a URL, not HTML. The greedy ".*" makes the regex take the last
            // all-digit path segment that is followed by a slash or the end of the text. For
            // example, "/stories/name/3141/" gives "3141". If no such segment exists, the result
            // is null.
            Match m = Regex.Match(html, @"/stories/.*/(?<storyId>\d+)(/|$)");

            if (m.Success)
            {
                return m.Groups["storyId"].Value;
            }

            return null;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            if (InstagramParser.Blocked)
            {
                // Unlike the other failure results, this one carries a null title and the
                // requested URL, together with the ipBlocked reason.
                return new PlaylistParserResult(null, null, GetSource(), "",
                    AuthenticationManager.AuthenticationNeededReason.ipBlocked, parseConfig.Url, true, "");
            }

            if(OnParseUrl != null)
            {
                OnParseUrl(parseConfig.Url, "");
            }

            return base.ParseUrl(parseConfig);
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            string responseText = null;
            // The user id is taken from the first {"user":{"id":"<digits>" fragment in the page.
            // If that fragment is missing, no API call is made and responseText stays null.
            Match m = Regex.Match(parseConfig.PageContent, "{\"user\":{\"id\":\"(?<userId>\\d+)\"");

            if (m.Success)
            {
                string userId = m.Groups["userId"].Value;
                // A null story id concatenates as an empty string, so the request is then sent
                // with an empty media_id parameter.
                string storyId = GetStoryId(parseConfig.Url);

                responseText = RetrieveApiPage("https://www.instagram.com/api/v1/feed/reels_media/?media_id=" + storyId + "&reel_ids=" + userId, parseConfig.Url, parseConfig.PageContent);
            }

            // A null response means one of three things: the page had no user id, the csrftoken
            // cookie could not be read, or the request threw a WebException. A logged-in session
            // reports storyPrivate, and any other state asks for a login and includes the URL.
            if (responseText == null)
            {
                if (m_Authenticator.LoggedInState == AuthenticationManager.LoginStatus.logged_in)
                {
                    return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationManager.AuthenticationNeededReason.storyPrivate, "", true, "");
                }
                return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationManager.AuthenticationNeededReason.MustLogin, parseConfig.Url, true, "");
            }

            JObject jsonItem = (JObject)JsonConvert.DeserializeObject(responseText);
            JArray reels_media = (jsonItem["reels_media"] as JArray);
            JArray storyItems = null;
            List<PlaylistVideo> videos = null;

            if (reels_media != null && reels_media.Count > 0)
            {
                // Only the first reel in reels_media is read, and its items array drives the loop
                // below.
                storyItems = (jsonItem["reels_media"][0]["items"] as JArray);
                videos = new List<PlaylistVideo>();
                string payload = "";
                // First() returns the first property of the "reels" object and the second First()
                // returns that property's value. Its "user" supplies the name: full_name when that
                // key exists, and username otherwise.
                JToken user = jsonItem["reels"].First().First()["user"];
                string fullName;

                if (user["full_name"] != null)
                {
                    fullName = user["full_name"].ToString();
                }
                else
                {
                    fullName = user["username"].ToString();
                }

                // For example, a full name "Ann" gives the title "Anns story". Each item uses this
                // title as its caption unless it has an accessibility_caption.
                string storyTitle = fullName + "s story";
                string playlistImageUrl = "";

                foreach (JToken itemObj in storyItems)
                {
                    string content = storyTitle;
                    if (itemObj["accessibility_caption"] != null)
                    {
                        content = itemObj["accessibility_caption"].ToString();
                    }

                    JArray videoVersions = itemObj["video_versions"] as JArray;
                    // The thumbnail is the smallest candidate image. The first item's thumbnail
                    // also becomes the playlist image.
                    string thumbnailUrl = GetImageUrl((itemObj["image_versions2"]["candidates"] as JArray));

                    if(playlistImageUrl == "")
                    {
                        playlistImageUrl = thumbnailUrl;
                    }

                    // In offline mode, each photo adds "|(@@)|" + largest image URL + "|(@*@)|" +
                    // caption. For example, two photos give "|(@@)|u1|(@*@)|c1|(@@)|u2|(@*@)|c2".
                    // Videos still get their own entries.
                    if (videoVersions == null && !onlineMode)
                    {
                        payload += "|(@@)|" + GetHighestQualityUrl((itemObj["image_versions2"]["candidates"] as JArray)) + "|(@*@)|" + content;
                    }
                    else
                    {
                        MediaType type = MediaType.Video;
                        string downloadUrl = "";

                        // Photos reach this branch only in online mode. They use the largest image
                        // candidate and the Photo type, while videos use the tallest
                        // video_versions entry.
                        if (videoVersions == null)
                        {
                            type = MediaType.Photo;
                            downloadUrl = GetHighestQualityUrl((itemObj["image_versions2"]["candidates"] as JArray));
                        }
                        else
                        {
                            downloadUrl = GetHighestQualityUrl((itemObj["video_versions"] as JArray));
                        }

                        if(onlineMode)
                        {
                            if(downloadUrl.Contains("?"))
                            {
                                downloadUrl += "&dl=1";
                            }
                            else
                            {
                                downloadUrl += "?dl=1";
                            }
                        }

                        // The caption is carried inside the download URL after the "|(*)|"
                        // separator.
                        downloadUrl += "|(*)|" + content;

                        videos.Add(new PlaylistVideo(type, content, downloadUrl, "", thumbnailUrl, ""));
                    }
                }

                if (payload != "")
                {
                    // The combined photo entry goes in at index 0, ahead of the videos. Its
                    // payload is prefixed with the title, for example "Anns story
                    // (photos)|(@@)|u1|(@*@)|c1".
                    string theTitle = storyTitle + " (photos)";
                    payload = theTitle + payload;
                    videos.Insert(0, new PlaylistVideo(theTitle, payload, "", "", ""));
                }

                return new PlaylistParserResult(videos, storyTitle, GetSource(), playlistImageUrl, AuthenticationManager.AuthenticationNeededReason.none, parseConfig.Url, true, fullName);
            }

            // Reached when reels_media is missing or empty, which is reported the same way as a
            // private story.
            return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationManager.AuthenticationNeededReason.storyPrivate, "", true, "");
        }

        string GetInitialVariables(ParseConfig parseConfig)
        {
            // A highlight id from the og:url tag takes precedence. Without one, the user id from
            // the StoriesPage entry in window._sharedData is placed in reel_ids. If neither is
            // available, the result is an empty string.
            string id = GetHighlightsVideoId(parseConfig.PageContent);
            string variables;

            if (id != null)
            {
                variables = "{\"reel_ids\":[],\"tag_names\":[],\"location_ids\":[],\"highlight_reel_ids\":[\"" + id + "\"],\"precomposed_overlay\":false}";
            }
            else
            {
                // The captured JSON stops at the first ';' after the opening brace, so it matches
                // only when the embedded object contains no semicolon.
                Match m = Regex.Match(parseConfig.PageContent, "window\\._sharedData\\s*=\\s*(?<json>\\{[^;]*\\});");

                if (m.Success)
                {
                    JObject jsonItem = (JObject)JsonConvert.DeserializeObject(m.Groups["json"].Value);

                    if (jsonItem["entry_data"]["StoriesPage"] != null)
                    {
                        variables = "{\"reel_ids\":[\"" + jsonItem["entry_data"]["StoriesPage"][0]["user"]["id"] + "\"],\"tag_names\":[],\"location_ids\":[],\"highlight_reel_ids\":[],\"precomposed_overlay\":false}";
                    }
                    else
                    {
                        variables = "";
                    }
                }
                else
                {
                    variables = "";
                }
            }

            return variables;
        }

        string GetHighestQualityUrl(JArray candidates)
        {
            // The tallest candidate wins and a tie keeps the earlier one. For example, heights
            // 640, 1080 and 1080 give the first 1080 URL. An empty array, or heights that are all
            // zero or less, gives "".
            int maxHeight = 0;
            string downloadUrl = "";

            foreach (JToken candidate in candidates)
            {
                int height = int.Parse(candidate["height"].ToString());
                if (height > maxHeight)
                {
                    downloadUrl = candidate["url"].ToString();
                    maxHeight = height;
                }
            }

            return downloadUrl;
        }

        string GetImageUrl(JArray candidates)
        {
            // The mirror of GetHighestQualityUrl: the shortest candidate wins, ties keep the
            // earlier one, and an empty array gives "".
            int minHeight = Int32.MaxValue;
            string url = "";

            foreach (JToken candidate in candidates)
            {
                int height = int.Parse(candidate["height"].ToString());
                if (height < minHeight)
                {
                    url = candidate["url"].ToString();
                    minHeight = height;
                }
            }

            return url;
        }

        protected string RetrieveContinuation(string url, string csrf_token, string rhx_gis, string variables)
        {
            // The X-Instagram-Gis header carries the MD5 hash of rhx_gis + ":" + variables.
            string payloadHash = GlobalConfiguration.MD5(rhx_gis + ":" + variables);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

            AddSourceSpecificHeaders(req);

            if (m_Authenticator != null)
            {
                if (m_Authenticator.AddCookieContainer())
                {
                    // The authenticator's cookies are attached only when it asks for a container
                    // and the limited/trial check allows it. Otherwise the request keeps whatever
                    // CookieContainer it already has.
                    if (!GlobalConfiguration.Instance.Limited || !m_Authenticator.IsLimitedInTrial())
                    {
                        req.CookieContainer = m_Authenticator.GetCookieContainer();
                    }
                }
            }
            req.CookieContainer.Add(new Cookie("ig_pr", "1", "/", "instagram.com"));
            req.Headers.Set("X-Instagram-Gis", payloadHash);
            req.Headers.Add("X-Requested-With", "XMLHttpRequest");

            try
            {
                return GetResponse(req);
            }
            catch (WebException)
            {
                // HTTP failures come back as null rather than as an exception.
                return null;
            }
        }

        protected string RetrieveApiPage(string url, string referrer, string pageContent)
        {
            // The APP_ID value embedded in the story page is sent back as the X-IG-App-ID header.
            string applicationId = FindStringBetween(pageContent, "\"APP_ID\":\"", "\"");
            string csrfToken = null;
            try
            {
                // CookieCollection returns null for a missing cookie, so a missing csrftoken
                // throws here, as does a missing authenticator. Either case returns null before
                // any request is made.
                csrfToken = m_Authenticator.GetCookieContainer().GetCookies(new Uri("https://www.instagram.com"))["csrftoken"].Value;
            }
            catch
            {
                return null;
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

            AddSourceSpecificHeaders(req);

            if (m_Authenticator != null)
            {
                if (m_Authenticator.AddCookieContainer())
                {
                    if (!GlobalConfiguration.Instance.Limited || !m_Authenticator.IsLimitedInTrial())
                    {
                        req.CookieContainer = m_Authenticator.GetCookieContainer();
                    }
                }
            }

            // The referrer is the story page URL that ParserContent passes in.
            req.Referer = referrer;
            req.CookieContainer.Add(new Cookie("ig_pr", "1", "/", "instagram.com"));
            req.Headers.Set("X-IG-App-ID", applicationId);
            req.Headers.Set("X-CSRFToken", csrfToken);

            try
            {
                // ParserContent turns a null result from the catch below into either a login
                // request or a private-story result.
                return GetResponse(req);
            }
            catch (WebException)
            {
                return null;
            }
        }

        public override ParserId GetParserId()
        {
            return ParserId.InstagramStory;
        }
    }
}
