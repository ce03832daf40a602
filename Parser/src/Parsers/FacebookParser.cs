/*
 * Recognises Facebook video, reel, post, story and group links, reduces them to an id, and pulls
 * video links, title, thumbnail and duration out of fetched page content. ParseUrl rewrites
 * several link shapes into a video.php?v= address before passing them to the base parser.
 * ParserContent works on the fetched page. It checks for unavailable pages and follows mobile,
 * post and redirect indirections by calling ParseUrl again with Depth + 1. It then picks a data
 * block and asks GetVideoLinks for links, with a form POST to an async endpoint as a further
 * fallback. Title and image each come from a chain of fallbacks, and the first usable result wins.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using AuthenticationManager;
using System.Collections.Generic;
using System.Linq;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class FacebookParser : ParserBase
    {
        public FacebookParser(AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        /// <summary>
        /// Tries the id patterns in a fixed order and keeps the first non-empty result. For
        /// example, ".../page/videos/123/" yields "123". For ".../videos/vb.456/789/" the first
        /// pass yields "vb.456", so the segment after it, "789", is used instead. Group links get a
        /// composite "fg&lt;group&gt;.&lt;post&gt;" id, and any query tail left on the id is cut
        /// off.
        /// </summary>
        public override string GetId(string Url)
        {
            // Input may be a pasted embed snippet instead of a URL. The check lower-cases the
            // text, and the first anchor href in the snippet then becomes the URL to inspect.
            if (Url.ToLower().Contains("<div id=\"fb-root\">"))
            {
                Url = FindStringBetween(Url, "<a href=\"", "\"");
            }
            string id = FindStringBetween(Url, "video_id=", "&");
            if (string.IsNullOrEmpty(id))
            {
                id = FindStringBetween(Url, "story_fbid=", "&");
            }
            if (string.IsNullOrEmpty(id))
            {
                // "?v=" and "&v=" cover v as the first query parameter or as a later one.
                id = FindStringBetween(Url, "?v=", "&");
            }
            if (string.IsNullOrEmpty(id))
            {
                id = FindStringBetween(Url, "&v=", "&");
            }
            if (string.IsNullOrEmpty(id))
            {
                id = FindStringBetween(Url, "/posts/", "/");
            }
            if (string.IsNullOrEmpty(id))
            {
                id = FindStringBetween(Url, "/reel/", "/");
            }
            if (string.IsNullOrEmpty(id))
            {
                id = FindStringBetween(Url, "/videos/", "/");
                // The null check guards StartsWith against the helper returning nothing. Ids
                // beginning with "vb." name a container, not the video itself.
                if (id != null && id.StartsWith("vb."))
                {
                    id = FindStringBetween(Url, "/" + id + "/", "/");
                }
            }
            // The group form is only built when none of the plainer patterns produced an id.
            if (string.IsNullOrEmpty(id) && IsGroupUrl(Url))
            {
                id = "fg" + GetGroupId(Url) + "." + GetFBPostId(Url);
            }
            if (!string.IsNullOrEmpty(id))
            {
                // Keeps only the part before any "?". For example, "123?ref=share" becomes "123".
                id = id.Split('?')[0];
            }
            return id;
        }

        public override ParserId GetParserId()
        {
            return ParserId.facebook;
        }

        /// <summary>
        /// A facebook.com link must contain one of the known markers and must also yield a
        /// non-empty id from GetId. Any link that fails this falls through to the short fb.watch
        /// form, which needs at least one character after "fb.watch/".
        /// </summary>
        public override bool IsUrlSupported(String Url)
        {
            if (Url.ToLower().Contains("facebook.com/"))
            {
                // The markers are compared in lower case, but IsGroupUrl compares
                // case-sensitively.
                if (Url.ToLower().Contains("?v=") || Url.ToLower().Contains("&v=") || Url.ToLower().Contains("story_fbid=") || Url.ToLower().Contains("video_id=") || Url.ToLower().Contains("/posts/") || Url.ToLower().Contains("/videos/") || Url.ToLower().Contains("/reel/") || IsGroupUrl(Url))
                {
                    if (!string.IsNullOrEmpty(GetId(Url)))
                    {
                        return true;
                    }
                }
            }
            return Regex.Match(Url, @"fb\.watch/[^/]+(/|$)").Success;
        }

        /// <summary>
        /// A group link needs a host ending in ".facebook.com/groups/" plus either an "id="
        /// parameter or a "/permalink/" path.
        /// </summary>
        private bool IsGroupUrl(string url)
        {
            return url.Contains(".facebook.com/groups/") && (url.Contains("id=") || url.Contains("/permalink/"));
        }

        private string GetGroupId(string url)
        {
            // Takes the text between "/groups/" and "?" and keeps its first path segment. For
            // example, "/groups/555/permalink/777/?x" gives "555/permalink/777/" and then "555".
            return FindStringBetween(url, "/groups/", "?").Split('/')[0];
        }

        /// <summary>
        /// Prefers an "id=" query value and otherwise uses the segment after "/permalink/". For
        /// example, ".../permalink/777/" gives "777".
        /// </summary>
        private string GetFBPostId(string url)
        {
            if (url.Contains("id="))
            {
                return FindStringBetween(url, "id=", "&");
            }
            return FindStringBetween(url, "/permalink/", "/");
        }

        /// <summary>
        /// Rewrites the URL in place on parseConfig, so later steps see the canonical form. An
        /// embed snippet is unwrapped first. Then video_id, reel and non-mobile story links become
        /// www video.php?v= addresses. Mobile group links are moved to the www host, and everything
        /// else goes to the base parser unchanged.
        /// </summary>
        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            if (parseConfig.Url.ToLower().Contains("<div id=\"fb-root\">"))
            {
                parseConfig.Url = FindStringBetween(parseConfig.Url, "<a href=\"", "\"");
            }
            if (parseConfig.Url.ToLower().Contains("video_id="))
            {
                string id = FindStringBetween(parseConfig.Url, "video_id=", "&");
                parseConfig.Url = "https://www.facebook.com/video.php?v=" + id;
                return base.ParseUrl(parseConfig);
            }
            if (parseConfig.Url.ToLower().Contains("/reel/"))
            {
                // Reel ids come from GetId's "/reel/" pattern, so GetId must keep recognising
                // reels for this rewrite to work.
                parseConfig.Url = "https://www.facebook.com/video.php?v=" + GetId(parseConfig.Url);
                return base.ParseUrl(parseConfig);
            }
            if (parseConfig.Url.ToLower().Contains("story_fbid="))
            {
                // Mobile story links are left on m.facebook.com. There, ParserContent looks for a
                // videoID inside data-store attributes and recurses with a www link.
                if (!parseConfig.Url.Contains("://m.facebook.com"))
                {
                    string id = FindStringBetween(parseConfig.Url, "story_fbid=", "&");
                    parseConfig.Url = "https://www.facebook.com/video.php?v=" + id;
                    return base.ParseUrl(parseConfig);
                }
            }
            else if (IsGroupUrl(parseConfig.Url) && parseConfig.Url.Contains("://m.facebook.com"))
            {
                // Only the host is swapped; the rest of the group path and query is kept.
                parseConfig.Url = parseConfig.Url.Replace("://m.facebook.com", "://www.facebook.com");
            }
            return base.ParseUrl(parseConfig);
        }

        /// <summary>
        /// Turns a 500 or 404 reply into a "content not available" result, but only when the
        /// authenticator's state is not NotLoggedIn. Every other exception, and these codes when
        /// not logged in, go to the base handler.
        /// </summary>
        public override ParseResult HandleParseException(Exception e, string url, string lastUrl)
        {
            if (e is WebException)
            {
                // The "as" cast yields null when the exception carries no HTTP response, and the
                // null check then skips the special case.
                HttpWebResponse response = ((WebException)e).Response as HttpWebResponse;
                if (response != null && m_Authenticator.LoggedInState != LoginStatus.NotLoggedIn &&
                    (response.StatusCode == HttpStatusCode.InternalServerError ||
                    response.StatusCode == HttpStatusCode.NotFound))
                {
                    return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.ContentNotAvailable, "", "", "");
                }
            }
            return base.HandleParseException(e, url, lastUrl);
        }

        public override string GetSource()
        {
            return "Facebook";
        }

        /// <summary>
        /// Every title is accepted here; GetTitle and IsBadTitle do the filtering and cleanup
        /// instead.
        /// </summary>
        public override bool IsTitleSupported(string title)
        {
            return true;
        }

        public override string FixTitle(string title)
        {
            return title;
        }

        /// <summary>
        /// Used when a post page still shows no video after its one retry. It carries no links, no
        /// URL and no authentication reason.
        /// </summary>
        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.None, "", "", "");
        }

        /// <summary>
        /// The base headers are applied first, so the browser-style values set below replace any
        /// same-named ones. Decompression is enabled so the gzip or deflate bodies asked for are
        /// read back as text.
        /// </summary>
        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,image/webp,image/apng,*/*;q=0.8,application/signed-exchange;v=b3;q=0.9";
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.Headers.Set("viewport-width", "1536");
            req.Headers.Set("Upgrade-Insecure-Requests", "1");
            req.Headers.Set("Sec-Fetch-Site", "none");
            req.Headers.Set("Sec-Fetch-Mode", "navigate");
            req.Headers.Set("Sec-Fetch-User", "?1");
            req.Headers.Set("Sec-Fetch-Dest", "document");
        }

        /// <summary>
        /// Case-sensitive substring checks against known wording on unavailable, expired or
        /// login-wall pages. Any single match marks the content as bad.
        /// </summary>
        internal static bool IsBadContent(string content)
        {
            return content.Contains("This content is currently unavailable") ||
                content.Contains("The link you followed may have expired, or the page may only be visible to an audience yo") ||
                content.Contains(">You must log in first.<") ||
                content.Contains(">Sorry, this page isn") ||
                content.Contains(">You must log in to continue.") ||
                content.Contains(">Join this group to see the discussion, post and comment.<");
        }

        /// <summary>
        /// Reads the logged-in user id from the page script. This and the next four helpers feed
        /// only the async POST fallback in ParserContent.
        /// </summary>
        private string GetUserId(string pageContent)
        {
            return FindStringBetween(pageContent, "\"USER_ID\":\"", "\"");
        }

        private string GetServerRevision(string pageContent)
        {
            return FindStringBetween(pageContent, "\"server_revision\":", ",");
        }

        private string GetStoryId(string pageContent)
        {
            // The story identifier is the string that follows the "ref=tahoe" entry in the page's
            // script data.
            return FindStringBetween(pageContent, "ref=tahoe\",\"", "\"");
        }

        private string GetSpinT(string pageContent)
        {
            return FindStringBetween(pageContent, "\"__spin_t\":", ",");
        }

        private string GetToken(string pageContent)
        {
            return FindStringBetween(pageContent, "\"token\":\"", "\"");
        }

        /// <summary>
        /// Runs over the fetched page. Checks and indirections come first, each of which may return
        /// early or recurse through ParseUrl with a deeper Depth. Then comes data-block selection,
        /// link extraction with an async POST fallback, and redirect following. Title, image and
        /// duration are filled last, and the result reports ContentNotAvailable when a login wall
        /// is detected without links.
        /// </summary>
        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // This check comes before any parsing, so error and login pages never reach the
            // extraction code.
            if (IsBadContent(parseConfig.PageContent))
            {
                return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.ContentNotAvailable, parseConfig.Url, "", "");
            }
            if (IsGroupUrl(parseConfig.Url))
            {
                string groupId = GetGroupId(parseConfig.Url);
                // A page that only runs a script sending the browser to the group's root means the
                // post itself is not shown, so it is reported as not available.
                if (Regex.Match(parseConfig.PageContent, @"<script>\s*window\.location\.replace\(""https:\\/\\/www\.facebook\.com\\/groups\\/" + groupId + @"\\/""\);\s*</script>").Success)
                {
                    return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.ContentNotAvailable, parseConfig.Url, "", "");
                }
            }
            // Mobile pages keep the id in a data-store attribute. When one is found, the parse
            // restarts on the www video.php address.
            if (parseConfig.Url.Contains("://m.facebook.com"))
            {
                string videoId = FindMVideoId(parseConfig.PageContent);
                if (videoId != null)
                {
                    return ParseUrl(new ParseConfig("https://www.facebook.com/video.php?v=" + videoId, parseConfig.Config, parseConfig.Depth + 1));
                }
            }
            // Post pages always return from this branch. They either recurse to the video found in
            // the post or give up.
            if (parseConfig.Url.Contains("/posts/"))
            {
                string postVideoId = FindPostsVideoId(parseConfig.PageContent, parseConfig.Url);
                if (postVideoId == null)
                {
                    if (parseConfig.Depth == 0)
                    {
                        // A first miss refetches the same URL once at depth 1. A second miss
                        // therefore returns the empty result instead of looping.
                        return ParseUrl(new ParseConfig(parseConfig.Url, parseConfig.Config, parseConfig.Depth + 1));
                    }
                    return EmptyParseResult();
                }
                return ParseUrl(new ParseConfig("https://www.facebook.com/video.php?v=" + postVideoId, parseConfig.Config, parseConfig.Depth + 1));
            }
            // Collects every "params" block. This branch is taken only when there are at least
            // two, and a single match falls through to the other sources.
            MatchCollection matches = Regex.Matches(parseConfig.PageContent, "\\[\\[\"params\"\\,\"(?<data>[^\"]*)\"");
            string data;
            List<VideoLink> videoLinks;
            if (matches.Count > 1)
            {
                List<string> datas = new List<string>();
                foreach (Match match in matches)
                {
                    string tmpData = match.Groups["data"].Value;
                    tmpData = tmpData.Split(new string[] { "\"" }, StringSplitOptions.RemoveEmptyEntries)[0];
                    tmpData = tmpData.Replace("\\u0025", "%");
                    tmpData = HttpUtility.UrlDecode(tmpData);
                    datas.Add(tmpData);
                }
                // GetData prefers the block that mentions this URL's id.
                data = GetData(datas, parseConfig.Url);
            }
            else
            {
                matches = Regex.Matches(parseConfig.PageContent, "\\[\\[\\\"params\\\"\\,\\\"(?<data>[^\"]*)\\\"");
                if (matches.Count > 1)
                {
                    List<string> datas = new List<string>();
                    foreach (Match match in matches)
                    {
                        string tmpData = match.Groups["data"].Value;
                        // Unescapes quotes and backslashes before the block is cut at its first
                        // quote and decoded like the blocks above.
                        tmpData = tmpData.Replace("\\\"", "\"");
                        tmpData = tmpData.Replace("\\\\", "\\");
                        tmpData = tmpData.Split(new string[] { "\"" }, StringSplitOptions.RemoveEmptyEntries)[0];
                        tmpData = tmpData.Replace("\\u0025", "%");
                        tmpData = HttpUtility.UrlDecode(tmpData);
                        datas.Add(tmpData);
                    }
                    data = GetData(datas, parseConfig.Url);
                }
                else
                {
                    // Without params blocks, an HTML-decoded video data-config attribute is used,
                    // or failing that the whole page.
                    data = FindStringBetween(parseConfig.PageContent, "<video data-config=\"", "\"");
                    if (data != null)
                    {
                        data = HttpUtility.HtmlDecode(data);
                    }
                    else
                    {
                        data = parseConfig.PageContent;
                    }
                }
            }
            videoLinks = GetVideoLinks(data, GetId(parseConfig.Url));
            // A login prompt combined with no links is reported as not available instead of as an
            // empty success.
            if (videoLinks.Count == 0 && Regex.Match(parseConfig.PageContent, @"To see more from .* on Facebook, log in or create an account\.").Success)
            {
                return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.ContentNotAvailable, parseConfig.Url, "", "");
            }
            // Async fallback. Values scraped from the page are posted to the video's async
            // endpoint, and the reply is searched for links. Without a token there is nothing to
            // post, so the content is reported as not available.
            if (videoLinks.Count == 0)
            {
                String userId = GetUserId(parseConfig.PageContent);
                string serverRev = GetServerRevision(parseConfig.PageContent);
                string storyId = GetStoryId(parseConfig.PageContent);
                string spin_t = GetSpinT(parseConfig.PageContent);
                // The token is URL-encoded because it goes into the form body as fb_dtsg.
                string token = HttpUtility.UrlEncode(GetToken(parseConfig.PageContent));
                if (!string.IsNullOrEmpty(token))
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.facebook.com/video/tahoe/async/" + GetId(parseConfig.Url) + "/?originalmediaid=" + GetId(parseConfig.Url) + "&playerorigin=permalink&playersuborigin=tahoe&ispermalink=true&numcopyrightmatchedvideoplayedconsecutively=0&payloadtype=all&storyidentifier=" +
                        storyId + "&dpr=1.5");
                    AddSourceSpecificHeaders(httpWebRequest);
                    httpWebRequest.Method = "POST";
                    // The request gives up after 5000 ms.
                    httpWebRequest.Timeout = 5000;
                    httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                    // The authenticator's cookies make the POST run under the same session as the
                    // page fetch.
                    httpWebRequest.CookieContainer = m_Authenticator.GetCookieContainer();
                    httpWebRequest.Referer = parseConfig.Url;
                    // Only the user id, revision, token and spin time vary with the page. The
                    // other form fields are sent exactly as written.
                    string content = "__user=" + userId +
                        "&__a=1&__dyn=7AgNe-4amaxx2u6Xolg9odoKEW74jFwxx-6EeAq2i5U4e1Fx-EK6UnG2OUuK1ayA14zobohwmUkz820xi4E9ohwoU8U5S0IpUcU2bCK6oc8rwr8467Uy2adwo8SezVEgw8e6Uhyo8K2y11xmczVo4C0zayE6e26UTwkE8o5y&__req=2&__be=1&__pc=PHASED%3ADEFAULT&__rev=" + serverRev + "&fb_dtsg=" + token + "&jazoest=2658171107109981136611611678985865817250891076769906810551&__spin_r=" + serverRev + "&__spin_b=trunk&__spin_t=" + spin_t;
                    byte[] bytes = Encoding.UTF8.GetBytes(content);
                    using (Stream stream = httpWebRequest.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    HttpWebResponse response;
                    try
                    {
                        response = (HttpWebResponse)httpWebRequest.GetResponse();
                    }
                    catch (Exception ex)
                    {
                        // The request is aborted before the exception is rethrown, so the failed
                        // connection is not left open.
                        httpWebRequest.Abort();
                        throw ex;
                    }
                    using Stream responseStream = response.GetResponseStream();
                    Encoding encoding = GetEncoding();
                    string text = new StreamReader(responseStream, encoding).ReadToEnd();
                    // The response is closed once the whole body has been read into text.
                    response.Close();
                    videoLinks = GetVideoLinks(text, GetId(parseConfig.Url));
                }
                else
                {
                    return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.ContentNotAvailable, parseConfig.Url, "", "");
                }
            }
            if (videoLinks.Count == 0 && parseConfig.FromFile == null)
            {
                Match redirectMatch = Regex.Match(parseConfig.PageContent, "<META[^>]*http-equiv=['\"]refresh['\"][^>]*content=['\"]\\d*;\\s*URL=(?<link>[^'\"]*)['\"][^>]*>", RegexOptions.IgnoreCase);
                if (redirectMatch.Success && !redirectMatch.Groups["link"].Value.StartsWith("http"))
                {
                    return ParseUrl(new ParseConfig("https://www.facebook.com" + WebUtility.HtmlDecode(redirectMatch.Groups["link"].Value), parseConfig.Config, parseConfig.Depth + 1));
                }
                redirectMatch = Regex.Match(parseConfig.PageContent, "<script[^>]*>\\s*window\\.location\\.href=\"(?<link>[^\"]*)\";\\s*</script>");
                if (redirectMatch.Success && redirectMatch.Groups["link"].Value.StartsWith("http"))
                {
                    return ParseUrl(new ParseConfig(redirectMatch.Groups["link"].Value.Replace("\\/", "/"), parseConfig.Config, parseConfig.Depth + 1));
                }
            }
            string postTitle = null;
            string postImageUrl = null;
            // Looks for an anchor or image tag that mentions the id and carries an aria-label, and
            // uses that label as the title. A thumbnail is then searched only between that tag and
            // the next closing anchor.
            Match nameMatch = Regex.Match(parseConfig.PageContent, "<(a|img)[^>]*" + GetId(parseConfig.Url) + "[^>]*aria-label=\"(?<name>[^\"]*)\"[^>]*>");
            if (nameMatch.Success)
            {
                postTitle = System.Web.HttpUtility.HtmlDecode(nameMatch.Groups["name"].Value);
                int anchorEnd = parseConfig.PageContent.IndexOf("</a>", nameMatch.Index);
                // Without a closing anchor, the image search runs to the end of the page.
                if (anchorEnd < 0)
                {
                    anchorEnd = parseConfig.PageContent.Length;
                }
                Match imageMatch = Regex.Match(parseConfig.PageContent.Substring(nameMatch.Index, anchorEnd - nameMatch.Index), "<img [^>]*src=\"(?<image>[^\"]*)\"");
                if (imageMatch.Success)
                {
                    postImageUrl = System.Web.HttpUtility.HtmlDecode(imageMatch.Groups["image"].Value);
                }
            }
            // A missing or generic title falls back to GetTitle, then to the og:title meta tag.
            if (IsBadTitle(postTitle))
            {
                postTitle = GetTitle(parseConfig.PageContent, parseConfig.Url);
            }
            if (IsBadTitle(postTitle))
            {
                Match titleFallback = Regex.Match(parseConfig.PageContent, "<meta\\s+property=\"og:title\"\\s+content=\"(?<songName>[^\"]*)\"");
                if (titleFallback.Success)
                {
                    postTitle = System.Web.HttpUtility.HtmlDecode(titleFallback.Groups["songName"].Value);
                }
            }
            if (postImageUrl == null)
            {
                // The image is looked up in the chosen data block and the page only when the
                // anchor search found none.
                postImageUrl = GetImageUrl(data, parseConfig.PageContent);
            }
            // A login form or a bare "Watch" page with no links is flagged as not available. The
            // title, image and duration gathered so far are still returned.
            if (videoLinks.Count == 0 && (parseConfig.PageContent.Contains("id=\"login_form\"") || parseConfig.PageContent.Contains("<title>Watch</title>")))
            {
                return new VideoParseResult(null, videoLinks, GetSource(), postTitle, GetDuration(data), postImageUrl, "", AuthenticationNeededReason.ContentNotAvailable, parseConfig.Url, "", "");
            }
            // The normal result, which may still hold an empty link list when every source failed.
            return new VideoParseResult(null, videoLinks, GetSource(), postTitle, GetDuration(data), postImageUrl, "", AuthenticationNeededReason.None, parseConfig.Url, "", "");
        }

        /// <summary>
        /// Null and known generic labels count as bad titles. Any title beginning with "Video",
        /// such as "Video" or "Videos", is also treated as generic.
        /// </summary>
        private bool IsBadTitle(string postTitle)
        {
            return postTitle == null || postTitle.StartsWith("Video") || postTitle == "Use Facebook in another language." || postTitle == "Share" || postTitle == "Watch - Discover";
        }

        /// <summary>
        /// Finds a data-store attribute that mentions videoID, retrying after turning \" into ".
        /// The attribute is HTML-decoded before the value is read. For example,
        /// {&amp;quot;videoID&amp;quot;:&amp;quot;123&amp;quot;} decodes to {"videoID":"123"} and
        /// gives "123". Returns null when no such attribute exists.
        /// </summary>
        private string FindMVideoId(string pageContent)
        {
            Match storeMatch = Regex.Match(pageContent, "data-store=\"(?<store>[^\"]*videoID[^\"]*)\"");
            if (!storeMatch.Success)
            {
                pageContent = pageContent.Replace("\\\"", "\"");
                storeMatch = Regex.Match(pageContent, "data-store=\"(?<store>[^\"]*videoID[^\"]*)\"");
            }
            if (storeMatch.Success)
            {
                return FindStringBetween(HttpUtility.HtmlDecode(storeMatch.Groups["store"].Value), "\"videoID\":\"", "\"");
            }
            return null;
        }

        /// <summary>
        /// Picks the post's video by preference. A direct video.php link comes first. Failing that,
        /// it collects the distinct ids from all video_ids arrays and prefers one linked to this
        /// post through parent_fbid. Next is the id whose /videos/ link appears earliest, and last
        /// the first id collected. Returns null only when no link and no ids are found.
        /// </summary>
        private string FindPostsVideoId(string pageContent, string url)
        {
            string id = FindStringBetween(pageContent, "https://www.facebook.com/video.php?v=", '"');
            if (string.IsNullOrEmpty(id))
            {
                // The key may be quoted or bare, and the array may be nested one level. For
                // example, video_ids:[["1","2"]] captures "1","2".
                MatchCollection matches = Regex.Matches(pageContent, "\"?video_ids\"?:\\[\\[?(?<ids>[^\\[\\]]*)\\]");
                List<string> ids = new List<string>();
                foreach (Match match in matches)
                {
                    foreach (string part in match.Groups["ids"].Value.Split(','))
                    {
                        // Quotes are stripped and duplicates skipped, so ids keep their first-seen
                        // order.
                        string sid = part.Trim('"');
                        if (!ids.Contains(sid))
                        {
                            ids.Add(sid);
                        }
                    }
                }
                id = null;
                foreach (string currId in ids)
                {
                    if (Regex.Match(pageContent, "parent_fbid=" + GetId(url) + @"[^""]*&id\s*=\s*" + currId + @"[^""]*""").Success)
                    {
                        id = currId;
                        break;
                    }
                }
                if (id == null)
                {
                    // Starting at int.MaxValue lets the first hit win, and later hits replace it
                    // only when they sit earlier in the page.
                    int pos = int.MaxValue;
                    foreach (string currId in ids)
                    {
                        // The non-digit after the id keeps id 12 from matching a link to video
                        // 123.
                        Match hrefMatch = Regex.Match(pageContent, "href=\"[^\"]*/videos/" + currId + @"[^\d]");
                        if (hrefMatch.Success && hrefMatch.Index < pos)
                        {
                            id = currId;
                            pos = hrefMatch.Index;
                        }
                    }
                }
                if (id == null && ids.Count > 0)
                {
                    id = ids.First();
                }
            }
            return id;
        }

        /// <summary>
        /// Returns the first block containing the URL's id, or the first block when none does.
        /// Callers only reach this with two or more blocks.
        /// </summary>
        private string GetData(List<string> datas, string url)
        {
            string id = GetId(url);
            foreach (string data in datas)
            {
                if (data.Contains(id))
                {
                    return data;
                }
            }
            return datas.First();
        }

        /// <summary>
        /// Uses the thumbnail_src value in the data block when present. When the split yields one
        /// part, no marker divided the data, and page images are tried in turn. The order is a
        /// jpg/png with "_gda_", then any jpg/png not preceded by a Profile-titled tag, then
        /// og:image, then a preloaded jpg in the data. An empty string means nothing was found.
        /// </summary>
        private string GetImageUrl(string data, string pageContent)
        {
            string[] parts = data.Split(new string[] { "thumbnail_src\":\"" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
            {
                Match imageMatch = Regex.Match(pageContent, "<img[^>]*src=\"(?<image>[^\"]*\\.(jpg|png)[^\"]*_gda_[^\"]*)\"");
                if (imageMatch.Success)
                {
                    return HttpUtility.HtmlDecode(imageMatch.Groups["image"].Value);
                }
                foreach (Match match in Regex.Matches(pageContent, "<img[^>]*src=\"(?<image>[^\"]*\\.(jpg|png)[^\"]*)\""))
                {
                    // The text from the previous tag's "<" up to this img is checked, so profile
                    // pictures marked by a neighbouring title="Profile" are skipped.
                    int startPos = pageContent.LastIndexOf("<", match.Index - 1);
                    if (!pageContent.Substring(startPos, match.Index - startPos).Contains("title=\"Profile\""))
                    {
                        return HttpUtility.HtmlDecode(match.Groups["image"].Value);
                    }
                }
                Match ogImageMatch = Regex.Match(pageContent, "<meta[^>]*property=\"og:image\"[^>]*content=\"(?<image>[^\"]*)\"");
                if (ogImageMatch.Success)
                {
                    return HttpUtility.HtmlDecode(ogImageMatch.Groups["image"].Value);
                }
                Match preloadImageMatch = Regex.Match(data, "<link\\s+rel=\"preload\"\\s+href=\"(?<image>[^\"]+\\.jpg[^\"]*)\"[^>]*as=\"image\"");
                if (preloadImageMatch.Success)
                {
                    return HttpUtility.HtmlDecode(preloadImageMatch.Groups["image"].Value);
                }
                return "";
            }
            return parts[1].Split(new char[] { '"' })[0].Replace("\\/", "/");
        }

        /// <summary>
        /// Tries page-title markup first, then a header title. If the result is empty or just
        /// "Facebook", it uses the title text in the JSON video object mentioning the id, then the
        /// default parser's title. The site suffixes are then removed, so "My clip | Facebook"
        /// becomes "My clip". Finally the text is HTML-decoded, newlines become '-', and the result
        /// is filtered through Utils.RemoveEverythingButSymbols.
        /// </summary>
        private string GetTitle(string pageContent, string url)
        {
            string title = FindStringBetween(pageContent, "\"pageTitle\">", '<');
            if (string.IsNullOrEmpty(title))
            {
                title = FindStringBetween(pageContent, "\"uiHeaderTitle\">", '<');
            }
            if (string.IsNullOrEmpty(title) || title == "Facebook")
            {
                string id = GetId(url);
                Match titleMatch = Regex.Match(pageContent, "\"video\":\\{[^\\}]*" + id + "[^\\}]*\"title\":\\{[^\\}]*\"text\":\"(?<title>[^\"]*)\"");
                if (titleMatch.Success)
                {
                    title = titleMatch.Groups["title"].Value;
                }
            }
            if (string.IsNullOrEmpty(title))
            {
                title = DefaultParser.GetTitle(pageContent);
            }
            if (!string.IsNullOrEmpty(title) && title.EndsWith(" | Facebook"))
            {
                title = title.Replace(" | Facebook", "");
            }
            if (!string.IsNullOrEmpty(title) && title.EndsWith(" - Timeline"))
            {
                title = title.Replace(" - Timeline", "");
            }
            return Utils.RemoveEverythingButSymbols(HttpUtility.HtmlDecode(title).Replace('\n', '-'));
        }

        /// <summary>
        /// Reads the integer after the first "video_duration": up to the next comma. For example,
        /// "video_duration":95, gives 95. A missing key or a non-integer value such as 95.5 gives
        /// 0.
        /// </summary>
        private int GetDuration(string pageContent)
        {
            string[] parts = pageContent.Split(new string[] { "\"video_duration\":" }, StringSplitOptions.RemoveEmptyEntries);
            int duration;
            if (parts.Length > 1 && int.TryParse(parts[1].Split(new char[] { ',' })[0], out duration))
            {
                return duration;
            }
            return 0;
        }

        /// <summary>
        /// Narrows the text to the relevant video, then tries each link source until one yields
        /// links. The sources are DASH (offline only), the hd/sd keys, the older SD/HD keys, DASH
        /// again, and finally a video_redirect anchor.
        /// </summary>
        private List<VideoLink> GetVideoLinks(string responseString, string id)
        {
            List<VideoLink> videoLinks;
            if (!string.IsNullOrEmpty(id))
            {
                // Prefers videoData arrays and falls back to attachments arrays. Each array is cut
                // out by counting brackets from its opening "[", including brackets inside
                // strings. The first array that mentions the id and is longer than 400 characters
                // replaces the search text.
                var videoDataMatches = Regex.Matches(responseString, "\"videoData\"\\s*:\\s*\\[");
                if (videoDataMatches.Count == 0)
                {
                    videoDataMatches = Regex.Matches(responseString, "\"attachments\"\\s*:\\s*\\[");
                }
                foreach (Match match in videoDataMatches)
                {
                    int startPos = responseString.IndexOf('[', match.Index);
                    int pos = startPos + 1;
                    int bracketCount = 1;
                    while (bracketCount > 0)
                    {
                        if (responseString[pos] == '[')
                        {
                            bracketCount++;
                        }
                        else if (responseString[pos] == ']')
                        {
                            bracketCount--;
                        }
                        pos++;
                    }
                    string bracketedArray = responseString.Substring(startPos, pos - startPos);
                    if (bracketedArray.Contains(id) && bracketedArray.Length > 400)
                    {
                        responseString = bracketedArray;
                        break;
                    }
                }
                // The json_encoded_video_data form is tried only when neither array key appeared.
                // Regex.Unescape turns its escaped characters back into plain JSON.
                if (videoDataMatches.Count == 0)
                {
                    Match videoDataMatch = Regex.Match(responseString, "json_encoded_video_data:\"(?<data>\\{.*?" + id + ".*?\\})\"");
                    if (videoDataMatch.Success)
                    {
                        responseString = Regex.Unescape(videoDataMatch.Groups["data"].Value);
                    }
                }
            }
            videoLinks = new List<VideoLink>();
            // When ParserBase.Online is false, DASH links are tried before the plain URL keys.
            if (!ParserBase.Online)
            {
                videoLinks = GetVideoLinksFromDash(responseString);
            }
            // The key search also runs when DASH gave only audio links, because those have no
            // height.
            if (VideoLinkHasNoSize(videoLinks))
            {
                // GetBetween returns the literal "null" when a key is absent, so each fallback
                // runs only after the previous key was missing. Quoted and bare key spellings are
                // both tried.
                string hd = GetBetween(responseString, "\"hd_src\":\"");
                if (hd == "null")
                {
                    hd = GetBetween(responseString, "hd_src:\"");
                }
                if (hd == "null")
                {
                    hd = GetBetween(responseString, "\"playable_url_quality_hd\":\"");
                }
                if (hd == "null")
                {
                    hd = GetBetween(responseString, "playable_url_quality_hd:\"");
                }
                if (hd == "null")
                {
                    hd = GetBetween(responseString, "\"browser_native_hd_url\":\"");
                }
                if (hd == "null")
                {
                    hd = GetBetween(responseString, "browser_native_hd_url:\"");
                }
                string sd = GetBetween(responseString, "\"sd_src\":\"");
                if (sd == "null")
                {
                    sd = GetBetween(responseString, "sd_src:\"");
                }
                if (sd == "null")
                {
                    sd = GetBetween(responseString, "\"playable_url_quality_sd\":\"");
                }
                if (sd == "null")
                {
                    sd = GetBetween(responseString, "playable_url_quality_sd:\"");
                }
                if (sd == "null") {
                    sd = GetBetween(responseString, "\"playable_url\":\"");
                }
                if (sd == "null")
                {
                    sd = GetBetween(responseString, "playable_url:\"");
                }
                if (sd == "null")
                {
                    sd = GetBetween(responseString, "\"browser_native_sd_url\":\"");
                }
                if (sd == "null")
                {
                    sd = GetBetween(responseString, "browser_native_sd_url:\"");
                }
                // SD is added before HD, tagged mp4 with 360 and 720 respectively.
                if (sd != "null")
                {
                    videoLinks.Add(new VideoLink(sd, new FormatInfo("mp4", 360, 94, false, false)));
                }
                if (hd != "null")
                {
                    videoLinks.Add(new VideoLink(hd, new FormatInfo("mp4", 720, 150, false, false)));
                }
            }
            if (videoLinks.Count == 0)
            {
                videoLinks = GetOlderVideoLinks(responseString);
            }
            if (videoLinks.Count == 0)
            {
                videoLinks = GetVideoLinksFromDash(responseString);
            }
            if (videoLinks.Count == 0)
            {
                // Last resort: a mobile video_redirect anchor whose URL-decoded src points at an
                // .mp4 file.
                Match videoMatch = Regex.Match(responseString, @"<a[^>]*href=""\/video_redirect\/\?src=(?<videoLink>[^""&]*\.mp4[^""&]*)[""&]");
                if (videoMatch.Success)
                {
                    string videoLink = HttpUtility.UrlDecode(videoMatch.Groups["videoLink"].Value);
                    videoLinks.Add(new VideoLink(videoLink, new FormatInfo("mp4", 480, 128, false, false)));
                }
            }
            return videoLinks;
        }

        /// <summary>
        /// Also returns true for an empty list.
        /// </summary>
        private bool VideoLinkHasNoSize(List<VideoLink> videoLinks)
        {
            foreach (VideoLink videoLink in videoLinks)
            {
                if (videoLink.FormatInfo.Height > 0)
                {
                    return false;
                }
            }
            return true;
        }

        private List<VideoLink> GetVideoLinksFromDash(string responseString)
        {
            List<VideoLink> videoLinks = new List<VideoLink>();
            Match dashMatch = Regex.Match(responseString, "\"?dash_manifest\"?:(?<json>\".+?[^\\\\]\")\\,");
            if (dashMatch.Success)
            {
                object manifestJson = JsonConvert.DeserializeObject("{\"dash_manifest\":" + dashMatch.Groups["json"].Value.Replace("\\x", "\\u00") + "}");
                XmlDocument doc = new XmlDocument();
                string dash = ((JObject)manifestJson)["dash_manifest"].ToString();
                if (!string.IsNullOrEmpty(dash))
                {
                    doc.LoadXml(dash);
                    foreach (XmlNode node in doc.GetElementsByTagName("Representation"))
                    {
                        string mimeType = (node as XmlElement).Attributes["mimeType"].InnerText;
                        // A single BaseURL gives one link. Otherwise every SegmentURL media
                        // attribute becomes one part of a multi-part link.
                        XmlNode baseUrlNode = node["BaseURL"];
                        List<string> links = new List<string>();
                        if (baseUrlNode != null)
                        {
                            links.Add(baseUrlNode.InnerText);
                        }
                        else
                        {
                            XmlElement segmentListNode = node["SegmentList"];
                            if (segmentListNode != null)
                            {
                                foreach (XmlElement segmentUrlNode in segmentListNode.GetElementsByTagName("SegmentURL"))
                                {
                                    links.Add(segmentUrlNode.GetAttribute("media"));
                                }
                            }
                        }
                        // Non-video representations, and video ones without any URL, are stored as
                        // m4a audio links with height 0.
                        if (!mimeType.Contains("video") || links.Count <= 0)
                        {
                            VideoLink audioLink = new VideoLink(links, new FormatInfo("m4a", 0, 128, false, false));
                            videoLinks.Add(audioLink);
                        }
                        else
                        {
                            int height = 128;
                            try
                            {
                                // The height is taken from the digits of FBQualityLabel, so "720p"
                                // gives 720. A missing label or one without digits lands in the
                                // empty catch and keeps the default of 128.
                                height = int.Parse(Utils.RemoveAllButNumbers((node as XmlElement).Attributes["FBQualityLabel"].InnerText));
                            }
                            catch
                            {
                            }
                            string format = "mp4";
                            // The format is webm only when the first link names .webm and not
                            // .mp4.
                            if (links[0].Contains(".webm") && !links[0].Contains(".mp4"))
                            {
                                format = "webm";
                            }
                            VideoLink link = new VideoLink(links, new FormatInfo(format, height, -1, false, false));
                            link.WebmCanBeMergedWithM4A = true;
                            videoLinks.Add(link);
                        }
                    }
                }
            }
            // Low-resolution webm links are dropped only when some link is taller than 360.
            if (VideoLinksContainHighQuality(videoLinks))
            {
                videoLinks = RemoveSmallWebM(videoLinks);
            }
            return videoLinks;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that are still to be checked. The
        /// same list is modified in place and returned.
        /// </summary>
        private List<VideoLink> RemoveSmallWebM(List<VideoLink> videoLinks)
        {
            for (int i = videoLinks.Count - 1; i >= 0; i--)
            {
                if (videoLinks[i].FormatInfo != null && videoLinks[i].FormatInfo.Format == "webm" && videoLinks[i].FormatInfo.Height <= 360)
                {
                    videoLinks.RemoveAt(i);
                }
            }
            return videoLinks;
        }

        private bool VideoLinksContainHighQuality(List<VideoLink> videoLinks)
        {
            foreach (VideoLink videoLink in videoLinks)
            {
                if (videoLink.FormatInfo != null && videoLink.FormatInfo.Height > 360)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the first SD:"http..." and the first HD:"http..." values that follow a "{" or ",".
        /// Each found value becomes one mp4 link.
        /// </summary>
        private List<VideoLink> GetOlderVideoLinks(string responseString)
        {
            List<VideoLink> videoLinks = new List<VideoLink>();
            Match linkMatch = Regex.Match(responseString, "(\\{|\\,)SD:\"(?<link>http[^\"]+)\"");
            if (linkMatch.Success)
            {
                videoLinks.Add(new VideoLink(linkMatch.Groups["link"].Value, new FormatInfo("mp4", 360, 94, false, false)));
            }
            linkMatch = Regex.Match(responseString, "(\\{|\\,)HD:\"(?<link>http[^\"]+)\"");
            if (linkMatch.Success)
            {
                videoLinks.Add(new VideoLink(linkMatch.Groups["link"].Value, new FormatInfo("mp4", 720, 150, false, false)));
            }
            return videoLinks;
        }

        private string GetBetween(string responseString, string start)
        {
            string[] parts = responseString.Split(new string[] { start }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
            {
                return HttpUtility.HtmlDecode(parts[1].Split(new char[] { '"' })[0].Replace("\\/", "/").Replace("\\u0025", "%"));
            }
            return "null";
        }
    }
}
