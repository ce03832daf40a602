/*
 * Resolves tweet and picture links on twitter.com and x.com into VideoParseResult objects that
 * list downloadable video or image links. ParseUrl rewrites the URL and hands it to the base
 * class. ParserContent, the override that receives the fetched page, follows meta-refresh
 * redirects and form-post pages, reads a direct videoUrl value when there is one, and otherwise
 * falls back to OldTwitterWay. OldTwitterWay looks for MP4 links in the page, then in the GraphQL
 * tweet response fetched with cookies, a guest token and the bearer token, then behind the tweet's
 * expanded_url through another parser, and finally returns the post image as a photo. Nested
 * parses pass a ParseConfig with Depth raised by one, and the depth tests in ParseUrl and
 * ParseEmbeddedVideo bound the mobile rewrite and the hand-off to other parsers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AuthenticationManager;
using Newtonsoft.Json;
using Parser.Parsers.Base;
using System.Text.RegularExpressions;
using System.IO;
using System.Web;
using System.Net;
using static Parser.Parsers.Base.ParserBase;

namespace Parser.Parsers
{
    public class TwitterParser : ParserBase
    {
        /// <summary>
        /// Exposes the same TwitterWimgParser instance this parser uses for VMAP and M3U8
        /// playlists.
        /// </summary>
        internal TwitterWimgParser TwitterWimgParser
        {
            get { return m_twitterWimgParser; }
        }

        /// <summary>
        /// Turns VMAP documents and M3U8 playlists into VideoLink lists for GetMP4Links,
        /// GetVideoLinks and ParseTwitterAmVideo.
        /// </summary>
        private TwitterWimgParser m_twitterWimgParser;
        /// <summary>
        /// Used by ParseEmbeddedVideo to pick the parser for a link that a tweet points to.
        /// </summary>
        private ParserManager m_parserManager;
        /// <summary>
        /// Sent as the Bearer authorization header on the GraphQL tweet request and on the
        /// guest-token activation request in OldTwitterWay.
        /// </summary>
        private string m_bearerToken = "YOUR_BEARER_TOKEN";
        
        /// <summary>
        /// The authenticator goes to the base class, and its cookie container is reused for the
        /// form POST in ParserContent.
        /// </summary>
        public TwitterParser(TwitterWimgParser twitterWimgParser, ParserManager parserManager, AuthenticatorBase authenticator) : base(authenticator)
        {
            m_twitterWimgParser = twitterWimgParser;
            m_parserManager = parserManager;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            // Only at the top level is a link to a tweet's first photo turned back into the tweet
            // URL. EndsWith runs before the query string is removed, so "/photo/1?s=1" is left
            // alone.
            if (parseConfig.Depth == 0 && parseConfig.Url.EndsWith("/photo/1"))
                parseConfig.Url = parseConfig.Url.Replace("/photo/1", "/");

            parseConfig.Url = parseConfig.Url.Replace("http://", "https://");
            parseConfig.Url = parseConfig.Url.Replace("twitter.com", "x.com");
            // Below depth 3, a URL that still matches a twitter host here gets the "mobile."
            // prefix.
            if (parseConfig.Depth < 3 && Regex.Match(parseConfig.Url, @"https?://twitter\.").Success)
                parseConfig.Url = parseConfig.Url.Replace("://", "://mobile.");
            // Drops any query string. Split always returns at least one piece, so index 0 exists
            // even when there is no '?'.
            parseConfig.Url = parseConfig.Url.Split('?')[0];

            ParseResult ret = base.ParseUrl(parseConfig);

            // Tries a second parse without the mobile host when the first gave no video links. A
            // null result also triggers the retry, but a ContentNotAvailableInThisCountry result
            // is returned as it is.
            if (parseConfig.Depth < 3 && Regex.Match(parseConfig.Url, @"https?://mobile\.twitter\.").Success && !HasVideoLinks(ret))
            {
                if (ret == null || ret.Result != AuthenticationNeededReason.ContentNotAvailableInThisCountry)
                {
                    parseConfig.Url = parseConfig.Url.Replace("://mobile.", "://");
                    ret = base.ParseUrl(parseConfig);
                }
            }

            return ret;
        }

        /// <summary>
        /// True only for a VideoParseResult whose VideoLinks list exists and is not empty. A null
        /// ret fails the is test.
        /// </summary>
        private bool HasVideoLinks(ParseResult ret)
        {
            return ret is VideoParseResult && ((VideoParseResult)ret).VideoLinks != null && ((VideoParseResult)ret).VideoLinks.Count > 0;
        }

        public override bool IsUrlSupported(string Url)
        {
            // Accepts a URL on either host that contains /status/ or /statuses/, and the base
            // check then has the final say.
            if ((!Url.Contains("twitter.com") && !Url.Contains("x.com")) || (!Url.Contains("/status/") && !Url.Contains("/statuses/")))
            {
                // Outside status URLs, only picture links and /i/ paths reach the base check.
                if (!Url.Contains("pic.twitter.com") && !Url.Contains("pic.x.com") && !Url.Contains("twitter.com/i/") && !Url.Contains("x.com/i/"))
                    return false;
            }
            return base.IsUrlSupported(Url);
        }

        public override string GetId(string Url)
        {
            string[] arr = Url.Split('/');
            for (int i = arr.Length - 1; i >= 0; i--)
            {
                string val = arr[i].Split('?')[0];
                if (val != "" && val != "twitter.com" && val != "mobile.twitter.com" && val.Length > 8)
                    return val;
            }
            return "";
        }

        public override ParserId GetParserId()
        {
            return ParserId.Twitter;
        }

        public override bool IsTitleSupported(string title)
        {
            // Recognises titles of the form "<name> on Twitter: <text>" or "<name> on X: <text>".
            return title.Contains("on Twitter:") || title.Contains("on X:");
        }

        /// <summary>
        /// Returns the text after the marker. It indexes the second piece, so it expects a title
        /// that IsTitleSupported accepted and that has text on both sides of the marker. Example:
        /// "User on X: hello" gives " hello" with its leading space kept.
        /// </summary>
        public override string FixTitle(string title)
        {
            if (title.Contains("on Twitter:"))
                return title.Split(new string[] { "on Twitter:" }, StringSplitOptions.RemoveEmptyEntries)[1];
            return title.Split(new string[] { "on X:" }, StringSplitOptions.RemoveEmptyEntries)[1];
        }

        /// <summary>
        /// Works on the page that was fetched for parseConfig. Photo links are redirected or read
        /// from og:image. A zero-delay https refresh leads to a form that is re-posted, and the
        /// response replaces the page. A "videoUrl" JSON value gives a single MP4 link, and
        /// everything else goes to OldTwitterWay.
        /// </summary>
        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // Protected accounts are detected by the protected-tweets text in the page or by a
            // redirect to the protected_redirect URL. Both cases skip parsing and return the
            // ContentNotAvailableInThisCountry result at the end.
            if (!parseConfig.PageContent.Contains("'s Tweets are protected.") && parseConfig.ActualUrl != "https://twitter.com/twitter?protected_redirect=true")
            {
                Match m;

                //Twitter Photo
                if (parseConfig.Url.Contains("pic.twitter.com") || parseConfig.Url.Contains("/photo/") || parseConfig.Url.EndsWith("/video/1"))
                {
                    // Photo pages and the first-video URL may answer with a zero-delay meta
                    // refresh. The regex captures absolute (http) or root-relative (/) targets,
                    // and the http-equiv check below keeps ordinary content meta tags from
                    // counting.
                    Match metaMatch = Regex.Match(parseConfig.PageContent, @"<META[^>]*content=""0;\s*URL=(?<url>(http|/)[^""]*)""[^>]*>", RegexOptions.IgnoreCase);
                    if (metaMatch.Success && metaMatch.Value.Contains("http-equiv=\"refresh\""))
                    {
                        // The target is HTML-decoded so that entities such as &amp; in its query
                        // become real characters before the URL is reused.
                        string url = WebUtility.HtmlDecode(metaMatch.Groups["url"].Value);
                        if (url.StartsWith("http"))
                        {
                            if (url.StartsWith("https://mobile.twitter.com/i/nojs_router?path="))
                                url = "https://twitter.com" + HttpUtility.UrlDecode(url.Substring(46));

                            // Only when Online, a twitter host with or without www is switched to
                            // the mobile host before parsing again.
                            if (Online && Regex.Match(url, @"https?://(www\.)?twitter\.").Success)
                            {
                                url = url.Replace("://www.", "://");
                                url = url.Replace("://", "://mobile.");
                            }

                            // Each follow-up parse gets Depth + 1, which the depth tests in
                            // ParseUrl read.
                            return ParseUrl(new ParseConfig(url, parseConfig.Config, parseConfig.Depth + 1));
                        }
                        else
                        {
                            url = GetBaseRawUrl(parseConfig.ActualUrl) + url;
                            return ParseUrl(new ParseConfig(url, parseConfig.Config, parseConfig.Depth + 1));
                        }
                    }
                    else
                    {
                        // Without a refresh, the og:image meta value is taken as the photo.
                        // ":large" size suffixes are removed, and the text after the last dot
                        // becomes the format.
                        metaMatch = Regex.Match(parseConfig.PageContent, @"<meta[^>]*property[^>]*=[^>]*""og:image""[^>]*content=""(?<image>[^""]*)""");
                        if (metaMatch.Success)
                        {
                            string image = HttpUtility.HtmlDecode(metaMatch.Groups["image"].Value).Replace(":large", "");
                            string format = image.Substring(image.LastIndexOf('.') + 1);
                            List<VideoLink> videos = new List<VideoLink>();
                            // A single link at nominal height 480 and rate 128 stands for the
                            // photo. The duration is 0 and the image doubles as the thumbnail.
                            videos.Add(new VideoLink(image, new FormatInfo(format, 480, 128, false, false)));

                            return new VideoParseResult(null, videos, GetSource(), GetPostTitle(parseConfig.PageContent), 0, image, "", AuthenticationNeededReason.None, parseConfig.Url);
                        }
                    }
                }

                // Reached by every unprotected page that has not returned yet. Any zero-delay
                // https meta refresh leads to an intermediate page with a form; its hidden inputs
                // are sent back by POST, and the response replaces PageContent for the steps
                // below.
                m = Regex.Match(parseConfig.PageContent, @"<meta[^>]*content=""0;\s*url\s*=\s*(?<url>https://[^""]*)""[^>]*>", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    string newPageContent = RetrieveURL(m.Groups["url"].Value);
                    // Takes the first form action and every hidden input in document order. Values
                    // are URL-encoded and joined as name=value pairs with '&'.
                    string postUrl = Regex.Match(newPageContent, "<form action=\"([^\"]*)\"").Groups[1].Value;
                    List<string> formFields = new List<string>();
                    foreach (Match inputMatch in Regex.Matches(newPageContent, "<input type=\"hidden\" name=\"([^\"]*)\" value=\"([^\"]*)\""))
                        formFields.Add(inputMatch.Groups[1].Value + "=" + HttpUtility.UrlEncode(inputMatch.Groups[2].Value));
                    string postData = String.Join("&", formFields);

                    HttpWebRequest postReq = (HttpWebRequest)WebRequest.Create(postUrl);
                    // The POST carries whatever cookies the authenticator's container holds, and
                    // cookies set by the response are stored back into it.
                    postReq.CookieContainer = m_Authenticator.GetCookieContainer();
                    postReq.Referer = "https://twitter.com/";
                    // Source headers are applied before Method and ContentType are set. The
                    // Referer is assigned twice, and the tweet URL, assigned last, is the value
                    // sent.
                    AddSourceSpecificHeaders(postReq);
                    postReq.Method = "POST";
                    postReq.Headers.Add("origin", "https://www.youtube.com");
                    postReq.ContentType = "application/x-www-form-urlencoded";
                    postReq.Referer = parseConfig.Url;
                    var dataBytes = System.Text.Encoding.UTF8.GetBytes(postData);
                    // The body is written as UTF-8 bytes, and disposing the request stream
                    // completes the body before GetResponse.
                    using (var postreqstream = postReq.GetRequestStream())
                    {
                        postreqstream.Write(dataBytes, 0, dataBytes.Length);
                    }

                    HttpWebResponse res;
                    // On failure, which includes HTTP error statuses that HttpWebRequest raises as
                    // WebException, the request is aborted and the exception goes to the caller.
                    try
                    {
                        res = (HttpWebResponse)postReq.GetResponse();
                    }
                    catch (Exception e)
                    {
                        postReq.Abort();
                        throw e;
                    }

                    using System.IO.Stream resStream = res.GetResponseStream();
                    // The response is decoded with the encoding from GetEncoding, whatever charset
                    // the response declares.
                    Encoding encode = GetEncoding();
                    System.IO.StreamReader readStream = new System.IO.StreamReader(resStream, encode);

                    parseConfig.PageContent = readStream.ReadToEnd();
                    res.Close();
                }

                // A "videoUrl" JSON property gives one MP4 link at height 360. Escaped slashes are
                // undone, the duration is 30, and the thumbnail comes from the page's img tags.
                m = Regex.Match(parseConfig.PageContent, @"""videoUrl""\s*:\s*""(?<videoUrl>[^""]*)""");
                if (m.Success)
                {
                    VideoLink item = new VideoLink(m.Groups["videoUrl"].Value.Replace("\\/", "/"), new FormatInfo("mp4", 360, 128, false, false));
                    List<VideoLink> list = new List<VideoLink>();
                    list.Add(item);
                    return new VideoParseResult(null, list, GetSource(), GetPostTitle(parseConfig.PageContent), 30, GetThumbnailImage(parseConfig.PageContent), "", AuthenticationNeededReason.None, parseConfig.Url);
                }

                // No direct video was found, so the API-based lookup takes over.
                return OldTwitterWay(parseConfig);
            }

            // Reached only for protected pages.
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.ContentNotAvailableInThisCountry, parseConfig.Url);
        }

        private string GetBaseRawUrl(string url)
        {
            // Find the position where the domain starts (after //)
            int domainStart = url.IndexOf("://");
            if (domainStart == -1)
                throw new ArgumentException("Invalid URL format");

            // Find the position where the domain ends (before the next /)
            int domainEnd = domainStart + 3; // Skip past "://"
            int nextSlash = url.IndexOf('/', domainEnd);
            if (nextSlash == -1)
                nextSlash = url.Length;  // If no more slashes, go to end of string

            // Return everything up to that point
            return url.Substring(0, nextSlash);
        }

        /// <summary>
        /// Tries, in order: MP4 links already in the page, MP4 links from the GraphQL tweet
        /// response, a video behind the tweet's expanded_url, and finally the post image as a
        /// photo. The tweet id from GetId is spliced into the URL-encoded variables of the request.
        /// </summary>
        private ParseResult OldTwitterWay(ParseConfig parseConfig)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://api.x.com/graphql/5GOHgZe-8U2j5sVHQzEm9A/TweetResultByRestId?variables=%7B%22tweetId%22%3A%22"
            + GetId(parseConfig.Url) + "%22%2C%22withCommunity%22%3Afalse%2C%22includePromotedContent%22%3Afalse%2C%22withVoice%22%3Afalse%7D&features=%7B%22creator_subscriptions_tweet_preview_api_enabled%22%3Atrue%2C%22c9s_tweet_anatomy_moderator_badge_enabled%22%3Atrue%2C%22tweetypie_unmention_optimization_enabled%22%3Atrue%2C%22responsive_web_edit_tweet_api_enabled%22%3Atrue%2C%22graphql_is_translatable_rweb_tweet_is_translatable_enabled%22%3Atrue%2C%22view_counts_everywhere_api_enabled%22%3Atrue%2C%22longform_notetweets_consumption_enabled%22%3Atrue%2C%22responsive_web_twitter_article_tweet_consumption_enabled%22%3Afalse%2C%22tweet_awards_web_tipping_enabled%22%3Afalse%2C%22responsive_web_home_pinned_timelines_enabled%22%3Atrue%2C%22freedom_of_speech_not_reach_fetch_enabled%22%3Atrue%2C%22standardized_nudges_misinfo%22%3Atrue%2C%22tweet_with_visibility_results_prefer_gql_limited_actions_policy_enabled%22%3Atrue%2C%22longform_notetweets_rich_text_read_enabled%22%3Atrue%2C%22longform_notetweets_inline_media_enabled%22%3Atrue%2C%22responsive_web_graphql_exclude_directive_enabled%22%3Atrue%2C%22verified_phone_label_enabled%22%3Afalse%2C%22responsive_web_media_download_video_enabled%22%3Afalse%2C%22responsive_web_graphql_skip_user_profile_image_extensions_enabled%22%3Afalse%2C%22responsive_web_graphql_timeline_navigation_enabled%22%3Atrue%2C%22responsive_web_enhance_cards_enabled%22%3Afalse%7D");
            CookieContainer cookies = new CookieContainer();
            string guestToken = null;
            // Cookies that page scripts set through document.cookie are copied into a new
            // container for the .twitter.com domain, with escaped quotes undone. The gt cookie
            // doubles as the x-guest-token header and is remembered so that no new token is
            // activated later. guest_id_marketing is also stored under the name guest_id.
            foreach (Match m in Regex.Matches(parseConfig.PageContent, @"document.cookie=""(?<key>[^=]+)=(?<val>[^;]+);"))
            {
                string key = m.Groups["key"].Value;
                string val = m.Groups["val"].Value.Replace("\\\"", "\"");
                cookies.Add(new Cookie(key, val, "/", ".twitter.com"));
                if (key == "gt")
                {
                    req.Headers.Add("x-guest-token: " + val);
                    guestToken = val;
                }
                if (key == "guest_id_marketing")
                {
                    cookies.Add(new Cookie("guest_id", val, "/", ".twitter.com"));
                }
            }
            req.CookieContainer = cookies;
            // Every GraphQL request carries the bearer token, and its Referer is the tweet URL.
            req.Headers.Add("authorization: Bearer " + m_bearerToken);
            req.Referer = parseConfig.Url;
            string pageContent = parseConfig.PageContent;
            // The request built above is sent only when the page itself yields no MP4 links.
            List<VideoLink> videos = GetMP4Links(pageContent);
            if (videos.Count == 0)
            {
                // In test mode, the request URI and a separator line are appended to
                // lastPageContent, and the response is appended after it.
                if (Parser.Parsers.Base.ParserBase.TestMode)
                    lastPageContent += (req.RequestUri == null ? "" : req.RequestUri.ToString()) + Environment.NewLine + "***************" + Environment.NewLine;

                // With no gt cookie on the page, a guest token is requested by POST with the same
                // cookies and bearer token. The guest_token value of the JSON reply is added as
                // the header only when it is not empty.
                if (guestToken == null)
                {
                    HttpWebRequest activateReq = (HttpWebRequest)WebRequest.Create("https://api.twitter.com/1.1/guest/activate.json");
                    activateReq.CookieContainer = req.CookieContainer;
                    activateReq.Headers.Add("authorization: Bearer " + m_bearerToken);
                    activateReq.Method = "POST";
                    string response = GetResponse(activateReq);
                    string token = FindStringBetween(response, "\"guest_token\":\"", "\"");
                    guestToken = token;
                    if (!string.IsNullOrEmpty(token))
                    {
                        req.Headers.Add("x-guest-token", token); ;
                    }
                }

                // Source headers are applied last, right before the request is sent.
                this.AddSourceSpecificHeaders(req);
                pageContent = GetResponse(req);

                if (Parser.Parsers.Base.ParserBase.TestMode)
                    lastPageContent += pageContent + Environment.NewLine;

                videos = GetMP4Links(pageContent);
            }
            // Still no MP4 links. If the tweet links elsewhere through expanded_url, and that link
            // is not the tweet itself with or without the mobile host, the video comes from
            // whichever parser handles the link, at the same depth.
            if (videos.Count == 0)
            {
                Match expandedUrlMatch = Regex.Match(pageContent, "\"expanded_url\"\\s*:\\s*\"(?<link>[^\"]*)\"");
                if (expandedUrlMatch.Success)
                {
                    string expandedUrl = expandedUrlMatch.Groups["link"].Value.Replace("\\/", "/");
                    expandedUrl = expandedUrl.Replace("http://", "https://");
                    if (!IsSameUrlIgnoringMobile(expandedUrl, parseConfig.Url))
                    {
                        VideoParseResult ret = ParseEmbeddedVideo(new ParseConfig(expandedUrl, parseConfig.Config, parseConfig.Depth));
                        if (ret != null)
                        {
                            // Generic titles from the other parser are replaced by the tweet text,
                            // and a missing image by the tweet's media image.
                            if (ret.Title == "Twitter Video" || ret.Title == "Video")
                                ret.Title = GetPostTitle(parseConfig, pageContent);
                            if (string.IsNullOrEmpty(ret.Image))
                                ret.Image = GetPostImage(pageContent);
                            return ret;
                        }
                    }
                }
            }
            // With no video links, a found image becomes the only link and the result is marked as
            // a photo. With neither, the link list is empty and the image is null.
            string image = GetPostImage(pageContent);
            MediaType mediaType = MediaType.Video;
            if (!string.IsNullOrEmpty(image) && videos.Count == 0)
            {
                // The format is the text after the last dot when it has three characters;
                // otherwise it is the value between "format=" and "&". Example:
                // "media/abc?format=png&name=large" has no dot, so the whole string is taken,
                // fails the length test and gives "png".
                string format = image.Substring(image.LastIndexOf('.') + 1);
                if (format.Length != 3)
                    format = FindStringBetween(image, "format=", "&");
                videos.Add(new VideoLink(image, new FormatInfo(format, 480, 128, false, false)));
                mediaType = MediaType.Photo;
            }
            return new VideoParseResult(mediaType, null, videos, GetSource(), GetPostTitle(parseConfig, pageContent), GetPostDuration(pageContent), image, "", AuthenticationNeededReason.None, parseConfig.Url);
        }

        private string GetPostTitle(ParseConfig parseConfig, string pageContent)
        {
            // Escaped quotes are removed first so that a full_text value does not stop early at
            // one of them.
            pageContent = pageContent.Replace("\\\"", "");
            // Prefers the full_text inside the object keyed by this tweet's id, with no '}' before
            // it. Otherwise the first full_text anywhere is used.
            Match m = Regex.Match(pageContent, GetId(parseConfig.Url) + "\":\\{[^\\}]*\"full_text\"\\s*:\\s*\"(?<name>[^\"]*)\"");
            string name = "Twitter";
            if (m.Success)
            {
                // The JSON string is decoded and cut at the first "http", which drops trailing
                // links, then trimmed. "Twitter" is returned when nothing remains.
                name = (Utils.ParseJsonString(m.Groups["name"].Value.Replace("\\/", "/")).Split(new string[] { "http" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "").Trim();
            }
            else
            {
                m = Regex.Match(pageContent, "\"full_text\"\\s*:\\s*\"(?<name>[^\"]*)\"");
                if (m.Success)
                {
                    name = Utils.ParseJsonString(m.Groups["name"].Value.Replace("\\/", "/").Split(new string[] { "http" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "").Trim();
                }
            }
            name = Utils.RemoveEverythingButSymbols(name);
            if (name == "") name = "Twitter";
            return name;
        }

        private string GetPostImage(string pageContent)
        {
            // Looks for media_url_https, allowing backslash-escaped quotes as in JSON nested
            // inside a string, then for the url inside an image_value object. Returns null when
            // neither matches.
            Match m = Regex.Match(pageContent, "\\\\?\"media_url_https\\\\?\"\\s*:\\s*\\\\?\"(?<image>[^\"]*?)\\\\?\"");
            string image = null;
            if (!m.Success)
            {
                m = Regex.Match(pageContent, "\"image_value\"\\s*:\\s*\\{[^\\}]*\"url\"\\s*:\\s*\"(?<image>[^\"]*)\"");
            }
            if (m.Success)
            {
                image = Utils.ParseJsonString(m.Groups["image"].Value.Replace("\\/", "/"));
            }
            return image;
        }

        private int GetPostDuration(string pageContent)
        {
            // Whole seconds from duration_millis, truncated by integer division: 45678 gives 45.
            // Defaults to 30 when the value is absent.
            Match m = Regex.Match(pageContent, "\"duration_millis\":(?<duration>\\d+)[^\\d]");
            if (m.Success)
            {
                return int.Parse(m.Groups["duration"].Value) / 1000;
            }
            return 30;
        }

        /// <summary>
        /// Collects MP4 links in three stages, each used only when the earlier ones found nothing:
        /// URLs with a WxH size segment, whose H becomes the quality; any .mp4 URL at quality 480;
        /// and a VMAP file fetched and read by TwitterWimgParser. foundUrls drops repeats and keeps
        /// first-seen order. Example: ".../vid/1280x720/a.mp4" gives quality 720.
        /// </summary>
        private List<VideoLink> GetMP4Links(string pageContent)
        {
            List<VideoLink> videos = new List<VideoLink>();
            MatchCollection validVideoUrlsWithQuality = Regex.Matches(pageContent, @"\\?""url\\?""\s*:\s*\\?""(?<link>[^""]*/\d+x(?<quality>\d+)[^""]*\.mp4[^""]*?)\\?""");
            List<string> foundUrls = new List<string>();
            foreach (Match m in validVideoUrlsWithQuality)
            {
                string url = m.Groups["link"].Value.Replace("\\/", "/");
                if (!foundUrls.Contains(url))
                {
                    foundUrls.Add(url);
                    videos.Add(new VideoLink(url, new FormatInfo("mp4", int.Parse(m.Groups["quality"].Value), 128, false, false)));
                }
            }
            if (videos.Count == 0)
            {
                var fallbackMatches = Regex.Matches(pageContent, @"\\?""url\\?""\s*:\s*""(?<link>[^""]*\.mp4[^""]*?)\\?""");
                foreach (Match m in fallbackMatches)
                {
                    string url = m.Groups["link"].Value.Replace("\\/", "/");
                    if (!foundUrls.Contains(url))
                    {
                        foundUrls.Add(url);
                        videos.Add(new VideoLink(url, new FormatInfo("mp4", 480, 128, false, false)));
                    }
                }
            }
            if (videos.Count == 0)
            {
                Match vmapLink = Regex.Match(pageContent, @"""string_value"":""(?<vmapLink>http[^""]*\.vmap)""");
                if (vmapLink.Success)
                {
                    string vmapContent = RetrieveURL(vmapLink.Groups["vmapLink"].Value.Replace("\\/", "/"));
                    videos = m_twitterWimgParser.GetVideosTwimg(vmapContent);
                }
            }
            return videos;
        }

        private bool IsSameUrlIgnoringMobile(string extendedUrl, string url)
        {
            return extendedUrl.Replace("://mobile.", "://") == url.Replace("://mobile.", "://");
        }

        private bool RefreshesToSameUrl(string nextPageContent, string url)
        {
            Match refreshMatch = Regex.Match(nextPageContent, @"<META[^>]*content=""0;\s*URL=(?<url>[^""]*)""[^>]*>", RegexOptions.IgnoreCase);
            if (refreshMatch.Success && refreshMatch.Value.Contains("http-equiv=\"refresh\""))
            {
                int slashPos = url.IndexOf('/', 9);
                if (slashPos > -1)
                {
                    string path = FindStringBetween(refreshMatch.Groups["url"].Value, "path=", "&");
                    if (!string.IsNullOrEmpty(path))
                    {
                        string expandedUrl = url.Substring(0, slashPos) + HttpUtility.UrlDecode(path);
                        if (expandedUrl == url)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Hands a link found in a tweet to the parser that ParserManager picks for it, and snpy.tv
        /// links are skipped. With DefaultParser, and only below depth 1, the link is parsed as a
        /// playlist and its first entry is followed recursively if it differs from the link. With
        /// any other parser, below depth 2, playlists are skipped and the link is parsed directly.
        /// Returns null otherwise, or when the result is not a VideoParseResult.
        /// </summary>
        private VideoParseResult ParseEmbeddedVideo(ParseConfig parseConfig)
        {
            if (parseConfig.Url.Contains("snpy.tv"))
                return null;
            ParserBase parser = m_parserManager.GetParserForUrl(parseConfig.Url, null, false);
            if (parser is DefaultParser)
            {
                if (parseConfig.Depth < 1)
                {
                    PlaylistParserResult playlistRet = parser.ParseUrl(new ParseConfig(parseConfig.Url, parseConfig.Config, parseConfig.Depth + 1)) as PlaylistParserResult;
                    if (playlistRet != null && playlistRet.Videos != null && playlistRet.Videos.Count > 0)
                    {
                        if (!IsSameUrlIgnoringMobile(playlistRet.Videos[0].VideoUrl, parseConfig.Url)) 
                            return ParseEmbeddedVideo(new ParseConfig(playlistRet.Videos[0].VideoUrl, parseConfig.Config, parseConfig.Depth + 1));
                    }
                }
            }
            else
            {
                if (parseConfig.Depth < 2)
                {
                    if (parser.IsPlaylist(parseConfig.Url))
                        return null;
                    else
                        return parser.ParseUrl(new ParseConfig(parseConfig.Url, parseConfig.Config, parseConfig.Depth + 1)) as VideoParseResult;
                }
            }
            return null;
        }

        private ParseResult ParseTwitterAmVideo(ParseConfig parseConfig, ref string nextPageContent)
        {
            // The page is HTML-decoded first, and the decoded text is written back to the caller
            // through nextPageContent.
            nextPageContent = HttpUtility.HtmlDecode(nextPageContent);
            Match m = Regex.Match(nextPageContent, @"""vmap_url"":""(?<vmap>http[^""]*)""");
            List<VideoLink> videos = new List<VideoLink>();
            string title;
            // The sources are tried in order: a vmap_url read by TwitterWimgParser, then a
            // player_url handed to ParseEmbeddedVideo (an empty result if that yields nothing),
            // then video variants with a content type and bit rate.
            if (m.Success)
            {
                string vmapLink = m.Groups["vmap"].Value.Replace("\\/", "/");
                string vmapContent = RetrieveURL(vmapLink);
                videos = m_twitterWimgParser.GetVideosTwimg(vmapContent);
            }
            else
            {
                m = Regex.Match(nextPageContent, @"""player_url"":""(?<link>http[^""]*)""");
                if (m.Success)
                {
                    VideoParseResult ret = this.ParseEmbeddedVideo(new ParseConfig(m.Groups["link"].Value.Replace("\\/", "/"), parseConfig.Config, parseConfig.Depth));
                    if (ret != null)
                        return ret;
                    return EmptyParseResult();
                }
                // Each variant's bitRate is divided by 10000 for the rate field, so 832000 gives
                // 83. The height comes from a WxH segment in the URL, or 480.
                foreach (Match variantMatch in Regex.Matches(nextPageContent, @"\{""url"":""(?<url>http[^""]*)"",""contentType"":""video\\/(?<format>[^""]*)"",""bitRate"":(?<bitrate>\d+)\}"))
                {
                    string videoUrl = variantMatch.Groups["url"].Value.Replace("\\/", "/");
                    videos.Add(new VideoLink(videoUrl, new FormatInfo(variantMatch.Groups["format"].Value, GetHeightFromUrl(videoUrl), int.Parse(variantMatch.Groups["bitrate"].Value) / 10000, false, false)));
                }
                // Only when not Online are video_url entries scanned. An .m3u8 entry replaces the
                // whole list with the playlist's links; other entries are appended with the
                // content_type found after the match and a rate derived from the height.
                if (videos.Count == 0 && !Parser.Parsers.Base.ParserBase.Online)//Video
                {
                    foreach (Match videoUrlMatch in Regex.Matches(nextPageContent, @"[\{\,]""video_url"":""(?<url>http[^""]*)"","))
                    {
                        string videoUrl = videoUrlMatch.Groups["url"].Value.Replace("\\/", "/");
                        if (videoUrl.Contains(".m3u8"))
                        {
                            videos = m_twitterWimgParser.TwitterM3U8ToVideoLinks(videoUrl);
                        }
                        else
                        {
                            string format = FindStringBetween(nextPageContent.Substring(videoUrlMatch.Index), "\"content_type\":\"video\\/", "\"");
                            int height = GetHeightFromUrl(videoUrl);
                            videos.Add(new VideoLink(videoUrl, new FormatInfo(format, height, GetAbrFromHeight(height), false, false)));
                        }
                    }
                }
            }

            // The title comes from the page's <title>. When that yields only the default
            // "Twitter", the first "text" value of the video page is used instead.
            title = GetPostTitle(parseConfig.PageContent);
            if (title == "Twitter")
            {
                m = Regex.Match(nextPageContent, @"""text""\s*:\s*""(?<songName>[^""]+)""");
                if (m.Success)
                {
                    title = Utils.RemoveEverythingButSymbols(Utils.ParseJsonString(m.Groups["songName"].Value.Replace("\\/", "/")));
                }
            }
            // The duration is fixed at 30, and the image comes from the video page's image_src.
            return new VideoParseResult(null, videos, GetSource(), title, 30, GetAmPostImage(nextPageContent), "", AuthenticationNeededReason.None, parseConfig.Url);
        }

        /// <summary>
        /// Maps a height to a nominal rate: 1080 gives 192; 720 gives 128 because it is not above
        /// 720; 480 or less gives 64.
        /// </summary>
        private int GetAbrFromHeight(int height)
        {
            if (height > 720)
                return 192;

            if (height > 480)
                return 128;

            return 64;
        }

        /// <summary>
        /// Reads H from a /WxH/ path segment, so ".../640x360/v.mp4" gives 360. Returns 480 when
        /// there is none.
        /// </summary>
        private int GetHeightFromUrl(string videoUrl)
        {
            Match m = Regex.Match(videoUrl, @"/\d+x(?<height>\d+)/");
            if (m.Success)
            {
                return int.Parse(m.Groups["height"].Value);
            }
            return 480;
        }

        /// <summary>
        /// Needs the JSON-escaped form "https:\/\/..." containing jpg or png, and undoes the
        /// escaped slashes. Returns "" when absent.
        /// </summary>
        private string GetAmPostImage(string nextPageContent)
        {
            Match imgMatch = Regex.Match(nextPageContent, @"""image_src"":""(?<image>https?:\\\/\\\/[^""]*(jpg|png)[^""]*)""");
            if (imgMatch.Success)
                return imgMatch.Groups["image"].Value.Replace("\\/", "/");
            return "";
        }

        /// <summary>
        /// Prefers an img whose src is an ext_tw_video_thumb .jpg, then an img whose src comes
        /// before a VideoPreview-image class. Returns "" when neither is found.
        /// </summary>
        private string GetThumbnailImage(string pageContent)
        {
            Match m = Regex.Match(pageContent, @"<img[^>]*src=""(?<image>[^""]*ext_tw_video_thumb/[^""]*\.jpg)""");
            if (m.Success)
            {
                return m.Groups["image"].Value;
            }
            m = Regex.Match(pageContent, @"<img[^>]*src=""(?<image>[^""]*)""[^>]*class=""[^""]*VideoPreview-image[^""]*""");
            if (m.Success)
            {
                return m.Groups["image"].Value;
            }
            return "";
        }

        private string GetPostTitle(string pageContent)
        {
            string title = "Twitter";
            string titleString = FindStringBetween(pageContent, "<title>", "<");
            if (!string.IsNullOrEmpty(titleString))
                titleString = HttpUtility.HtmlDecode(titleString).Split('\n')[0];
            if (!string.IsNullOrEmpty(titleString))
            {
                title = WebUtility.HtmlDecode(titleString);
                string[] titleParts = title.Split(new string[] { "on Twitter:" }, StringSplitOptions.RemoveEmptyEntries);
                if (titleParts.Length > 1)
                {
                    title = titleParts[1].Trim();
                }
                title = title.Split(new string[] { " - http" }, StringSplitOptions.RemoveEmptyEntries)[0];
                title = title.Split(new string[] { " http" }, StringSplitOptions.RemoveEmptyEntries)[0];
                title = title.Replace("\"", "");
            }
            return Utils.RemoveEverythingButSymbols(title);
        }

        private string GetPreviewImage(string pageContent)
        {
            // Returns the posterImageUrl JSON value with escaped slashes undone, or null when it
            // is missing.
            string image = FindStringBetween(pageContent, "\"posterImageUrl\":\"", "\"");
            if (!string.IsNullOrEmpty(image))
                return image.Replace("\\/", "/");
            return null;
        }

        /// <summary>
        /// Applies the base headers first and then overrides them. Automatic gzip and deflate
        /// decompression lets responses be read as plain text, and the user agent comes from
        /// AuthenticatorBase.
        /// </summary>
        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }

        /// <summary>
        /// Uses the "source" JSON value as a single link at height 360, with its format taken from
        /// the extension. Without it, the vmapUrl value is fetched and its videos are read by
        /// TwitterWimgParser.
        /// </summary>
        private List<VideoLink> GetVideoLinks(string pageContent)
        {
            string sourceUrl = FindStringBetween(pageContent, "\"source\":\"", "\"");
            if (string.IsNullOrEmpty(sourceUrl))
            {
                sourceUrl = FindStringBetween(pageContent, "\"vmapUrl\":\"", "\"").Replace("\\/", "/");
                string vmapContent = RetrieveURL(sourceUrl);
                return m_twitterWimgParser.GetVideosTwimg(vmapContent);
            }

            List<VideoLink> videos = new List<VideoLink>();
            sourceUrl = sourceUrl.Replace("\\/", "/");
            string format = sourceUrl.Substring(sourceUrl.LastIndexOf('.') + 1);
            VideoLink video = new VideoLink(sourceUrl, new FormatInfo(format, 360, 128, false, false));
            videos.Add(video);
            return videos;
        }
        public override string GetSource()
        {
            return "Twitter";
        }

        /// <summary>
        /// A result with no links, an empty title and image, no authentication reason and an empty
        /// URL. ParseTwitterAmVideo returns it when an embedded player yields nothing.
        /// </summary>
        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.None, "");
        }
    }
}
