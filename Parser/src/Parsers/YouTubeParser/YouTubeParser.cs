using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using AuthenticationManager;
using Configuration;
using Parser.Parsers.Base;
using Parser.Tasks;
using Parser.Tasks.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Parser.Parsers.YouTubeParser
{
	/// <summary>
	/// Turns every supported link form into a watch URL. It gathers links from the page, from the
	/// embed page and from InnerTube player clients. When none are found, the page text decides
	/// which reason is reported.
	/// </summary>
	public class YouTubeParser : ParserBase
	{
		public YouTubeParser(AuthenticatorBase authenticator) : base(authenticator)
		{
			// Computed once per instance. Only offline use on a configuration marked as Windows XP
			// takes the get_video_info path.
			this.isWindowsXP = (!ParserBase.Online && ConfigurationManager.Instance.IsWindowsXP);
		}

		public override string GetId(string Url)
		{
			return YouTubeParser.GetYouTubeId(Url);
		}

		public override ParserId GetParserId()
		{
			return ParserId.YouTube;
		}

		protected override void AddSourceSpecificHeaders(HttpWebRequest req)
		{
			base.AddSourceSpecificHeaders(req);
			req.AutomaticDecompression = (DecompressionMethods.GZip | DecompressionMethods.Deflate);
			req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
			req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
			req.Headers.Set(HttpRequestHeader.AcceptLanguage, "en-US,en;q=0.8");
			req.KeepAlive = true;
			// Without a cookie container, the cookies go out in a raw Cookie header. With one,
			// they are merged into the container instead. PREF and extraCookies3 are sent only in
			// the header form.
			if (req.CookieContainer == null)
			{
				string separator = "";
				// The ';' is added only between extraCookies2 and extraCookies, and only when both
				// are set. extraCookies3 is concatenated as it is, so it must end with its own
				// ';'. For example, "PREF=hl=en;" + "a=1" + ";" + "b=2".
				if (YouTubeParser.extraCookies2 != "" && YouTubeParser.extraCookies != "")
				{
					separator = ";";
				}
				req.Headers.Add("Cookie", "PREF=hl=en;" + YouTubeParser.extraCookies3 + YouTubeParser.extraCookies2 + separator + YouTubeParser.extraCookies);
				return;
			}
			if (YouTubeParser.extraCookies2 != "" || YouTubeParser.extraCookies != "")
			{
				YouTubeParser.AddCookieToContainer(req.CookieContainer, YouTubeParser.extraCookies2);
				YouTubeParser.AddCookieToContainer(req.CookieContainer, YouTubeParser.extraCookies);
			}
		}

		internal static void AddCookieToContainer(CookieContainer container, string cookie)
		{
			if (cookie != "")
			{
				// Splits at the first '=' only. "PREF=hl=en" gives the name "PREF" and the value
				// "hl=en". Text without '=', or starting with '=', is ignored. "a=1;b=2" becomes
				// the name "a" with the value "1;b=2".
				int index = cookie.IndexOf('=');
				if (index > 0)
				{
					string name = cookie.Substring(0, index);
					string value = cookie.Substring(index + 1);
					CookieCollection cookies = container.GetCookies(new Uri("https://www.youtube.com"));
					bool found = false;
					foreach (Cookie existing in cookies)
					{
						if (existing.Name == name)
						{
							existing.Value = value;
							found = true;
						}
					}
					if (!found)
					{
						container.Add(new Cookie(name, value, "/", ".youtube.com"));
					}
				}
			}
		}

		public override bool IsUrlSupported(string Url)
		{
			// && binds tighter than ||, so "youtube.com/" together with "watch?" forms one test.
			// Every other pattern is enough on its own.
			return base.IsUrlSupported(Url) && (Url.ToLower().Contains("youtube.com/") && Url.ToLower().Contains("watch?") || Url.ToLower().Contains("youtube.com/v/") || Url.ToLower().Contains("y2u.be/") || Url.ToLower().Contains("youtu.be/") || Url.ToLower().Contains("youtube.com/shorts/") || Url.ToLower().Contains("youtube.com/podcast/") || Url.ToLower().Contains("youtube.com/embed/") || Url.ToLower().Contains("veoh.com/watch/yapi-") || Url.ToLower().Contains("i.ytimg.com/"));
		}

		/// <summary>
		/// A sliding 120-second window shared by every instance. A refused call is not recorded.
		/// With x = 2, the first three calls pass (counts 0, 1 and 2 before adding) and the fourth
		/// sees 3 &gt; 2.
		/// </summary>
		public static bool HasBeenCalledMoreThanXTimesInLast120Seconds(int x)
		{
			lock (callTimesLock)
			{
				DateTime utcNow = DateTime.UtcNow;
				YouTubeParser.callTimes.RemoveAll((DateTime date) => utcNow.Subtract(date).TotalSeconds > 120.0);
				if (YouTubeParser.callTimes.Count > x)
				{
					return true;
				}
				YouTubeParser.callTimes.Add(utcNow);
			}
			return false;
		}

		public static bool IsTimeBetween1800And0300()
		{
			// Uses the local clock, and the window spans midnight: 18:00–23:59 and 00:00–02:59.
			int hour = DateTime.Now.Hour;
			return hour >= 18 || hour < 3;
		}

		public override ParseResult ParseUrl(ParseConfig parseConfig)
		{
			if (this.OnParseUrl != null)
			{
				this.OnParseUrl(parseConfig.Url, parseConfig.Config.Format);
			}
			// While blocked, Captcha is returned without any request.
			if (this.blocked)
			{
				return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.Captcha, parseConfig.Url, "", "");
			}
			// Online, this time window answers Captcha without making a request.
			if (ParserBase.Online && YouTubeParser.IsTimeBetween1800And0300())
			{
				return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.Captcha, parseConfig.Url, "", "");
			}
			// Embed and i.ytimg.com links skip every rewrite below. They are rebuilt from the id
			// alone.
			if (!parseConfig.Url.ToLower().Contains("youtube.com/embed/") && !parseConfig.Url.ToLower().Contains("i.ytimg.com"))
			{
				if (parseConfig.Url.ToLower().Contains("youtube.com/shorts/"))
				{
					// Rebuilding from the id drops every other query parameter.
					parseConfig.Url = "https://www.youtube.com/watch?v=" + YouTubeParser.GetYouTubeId(parseConfig.Url);
					return base.ParseUrl(parseConfig);
				}
				if (parseConfig.Url.ToLower().Contains("youtube.com/podcast/"))
				{
					parseConfig.Url = "https://www.youtube.com/watch?v=" + YouTubeParser.GetYouTubeId(parseConfig.Url);
					return base.ParseUrl(parseConfig);
				}
				if (parseConfig.Url.ToLower().Contains("veoh.com/watch/yapi-"))
				{
					parseConfig.Url = "https://youtube.com/watch?v=" + ParserBase.FindStringBetween(parseConfig.Url, "yapi-", "&");
					return base.ParseUrl(parseConfig);
				}
				parseConfig.Url = parseConfig.Url.Replace("youtube.com/#/watch?", "youtube.com/watch?");
				parseConfig.Url = parseConfig.Url.Replace("youtube.com/?#/watch?", "youtube.com/watch?");
				parseConfig.Url = parseConfig.Url.Replace("youtube.com/v/", "youtube.com/watch?v=");
				parseConfig.Url = parseConfig.Url.Replace("://music.youtube.com/", "://www.youtube.com/");
				if (parseConfig.Url.StartsWith("http://"))
				{
					parseConfig.Url = parseConfig.Url.Replace("http://", "https://");
				}
				if (parseConfig.Url.StartsWith("https://youtube.com/"))
				{
					parseConfig.Url = parseConfig.Url.Replace("https://youtube.com/", "https://www.youtube.com/");
				}
				// Links still lacking "youtube.com/watch?", such as youtu.be or y2u.be, are
				// rebuilt from their id.
				if (!parseConfig.Url.Contains("youtube.com/watch?"))
				{
					parseConfig.Url = "https://www.youtube.com/watch?v=" + YouTubeParser.GetYouTubeId(parseConfig.Url);
					return base.ParseUrl(parseConfig);
				}
				return base.ParseUrl(parseConfig);
			}
			else
			{
				parseConfig.Url = "https://www.youtube.com/watch?v=" + YouTubeParser.GetYouTubeId(parseConfig.Url);
				return base.ParseUrl(parseConfig);
			}
		}

		public override ParseResult HandleParseException(Exception e, string url, string lastUrl)
		{
			if (!(e is WebException))
			{
				return base.HandleParseException(e, url, lastUrl);
			}
			HttpWebResponse response = ((WebException)e).Response as HttpWebResponse;
			// Only HTTP 429 counts as a block. Every other WebException goes to the base handler.
			if (response != null && response.StatusCode == HttpStatusCode.TooManyRequests)
			{
				if (this.OnBlock != null)
				{
					if (string.IsNullOrEmpty(lastUrl))
					{
						// With no last URL, the URI that answered 429 decides whether the block is
						// reported as Google or YouTube.
						lastUrl = response.ResponseUri.ToString();
					}
					if (lastUrl != null && lastUrl.Contains("google.com"))
					{
						this.OnBlock(url, "Unkown", "Google");
					}
					else
					{
						this.OnBlock(url, "Unkown", "YouTube");
					}
				}
				return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.Captcha, url, "", "");
			}
			return base.HandleParseException(e, url, lastUrl);
		}

		private bool TestAccountLock(string htmlContent)
		{
			return htmlContent.Contains("The uploader has not made this video available in your country.") || htmlContent.Contains(", who has blocked it in your country on copyright grounds.") || (htmlContent.Contains("This video is not available.") && htmlContent.Contains("regionsAllowed")) || (htmlContent.Contains("This video is not available in your country.") && htmlContent.Contains("regionsAllowed")) || this.HasFewAllowedRegions(htmlContent);
		}

		private bool HasFewAllowedRegions(string htmlContent)
		{
			string regionData = this.getRegionData(htmlContent);
			// Each region code takes about three characters, two letters plus a separator, so
			// Length / 3 approximates the count. For example, 239 characters gives 79, fewer than
			// 100, so the video is treated as locked.
			return !string.IsNullOrEmpty(regionData) && regionData.Length / 3 < 100;
		}

		private bool IsDeletedByUploader(string htmlContent)
		{
			return htmlContent.Contains("The uploader has not made this video available") || htmlContent.Contains("The YouTube account associated with this video has been terminated due to multiple third-party notifications of copyright infringement") || htmlContent.Contains("This video is no longer available because the YouTube account associated with this video has been closed.") || htmlContent.Contains("This video has been removed as a violation of YouTube") || htmlContent.Contains("This video is no longer available due to a copyright") || htmlContent.Contains("This video has been removed by the user.") || Regex.Match(htmlContent, "<h1[^>]*id=\"unavailable-message\"[^>]*>\\s*This video contains content from[^<]*, who has blocked it on copyright grounds.*\\s*</h1>").Success || (Regex.Match(htmlContent, "<h1[^>]*id=\"unavailable-message\"[^>]*>\\s*This video is unavailable.\\s*</h1>").Success && htmlContent.Contains("<title>YouTube</title>"));
		}

		private bool IsPrivateVideo(string htmlContent)
		{
			return Regex.Match(htmlContent, "<h1[^>]*id=\"unavailable-message\"[^>]*>\\s*This video is private.\\s*</h1>").Success || htmlContent.Contains("If the owner of this video has granted you access, please") || htmlContent.Contains("\"This video is unavailable.\"") || htmlContent.Contains("\"Sign in if you've been granted access to this video\"") || (htmlContent.Contains("\\\"reason\\\":\\\"This video is unavailable.\\\"") || htmlContent.Contains("<title> - YouTube</title>"));
		}

		private bool TestPayForAccess(string htmlContent)
		{
			return Regex.Match(htmlContent, "\"ypc_offer_description\"\\s*:\\s*\"[^\"]+\"").Success;
		}

		private bool TestDashOnly(string htmlContent)
		{
			// Counts as DASH-only when there is no legacy stream map but there is an
			// hlsManifestUrl. The manifest URL may appear in plain or backslash-escaped JSON.
			return !Regex.Match(htmlContent, "\"url_encoded_fmt_stream_map\"\\s*:\\s*\"(?<url>[^\"]+)\"").Success && Regex.Match(htmlContent, "\\\\?\"hlsManifestUrl\\\\?\"\\s*:\\s*\\\\?\"(?<link>[^\"]*)\"").Success;
		}

		private string getRegionData(string htmlContent)
		{
			Match match = Regex.Match(htmlContent, "<meta[^>]*itemprop\\s*=\\s*\"regionsAllowed\"\\s*content=\"(?<countries>[^\"]*)\"");
			if (match.Success)
			{
				return match.Groups["countries"].Value;
			}
			return null;
		}

		public override bool IsTitleSupported(string title)
		{
			return (title.Contains(" - YouTube") && !title.ToLower().Contains("youtube talmezo")) || title.Contains(" | Veoh");
		}

		public override string FixTitle(string title)
		{
			return title.Replace(" - YouTube", "");
		}

		public override ParseResult EmptyParseResult()
		{
			return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.None, "", "", "");
		}

		public ParseResult GetParseResultForPage(ParseConfig parseConfig)
		{
			if (this.blocked)
			{
				return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.Captcha, parseConfig.Url, "", "");
			}
			return this.ParserContent(parseConfig);
		}

		private bool HtmlContains(string htmlContent, string str)
		{
			// Also finds str as it appears inside a JSON string literal. Backslashes are doubled
			// before quotes are escaped. In the other order, the backslashes added before quotes
			// would be doubled as well.
			return htmlContent.Contains(str) || htmlContent.Contains(str.Replace("\\", "\\\\").Replace("\"", "\\\""));
		}

		internal bool Captcha
		{
			get
			{
				return this.blocked;
			}
		}

		public bool Blocked
		{
			get
			{
				return this.blocked;
			}
			set
			{
				this.blocked = value;
			}
		}

		internal static bool SaveConsentCookie(ParseConfig parseConfig, AuthenticatorBase authenticator)
		{
			if (parseConfig.ActualUrl != null && parseConfig.ActualUrl.StartsWith("https://consent.youtube.com"))
			{
				// The cookie group is optional. A bare "&quot;&quot" match yields "CONSENT=YES+".
				Match match = Regex.Match(parseConfig.PageContent, "&quot;(?<cookie>cb\\.[^&]+\\d+)?&quot");
				if (match.Success)
				{
					string consentCookie = "CONSENT=YES+" + match.Groups["cookie"].Value;
					// Returns true only once the cookie is stored, which is what makes
					// ParserContent retry.
					if (authenticator != null)
					{
						YouTubeParser.AddCookieToContainer(authenticator.GetCookieContainer(), consentCookie);
						return true;
					}
				}
			}
			return false;
		}

		protected override ParseResult ParserContent(ParseConfig parseConfig)
		{
			bool isVevo;
			string captionData;
			// The page content serves as both the player response and the video info.
			List<VideoLink> list = this.GetMediaLinks(parseConfig.PageContent, parseConfig.PageContent, parseConfig.Url, parseConfig.Config, false, out isVevo, out captionData);
			int duration = 0;
			if (list == null || list.Count == 0)
			{
				// On an age gate, links are taken from the embed page, along with its duration.
				// RatingDisabled is returned when the embed page gives none.
				if (parseConfig.PageContent.Contains("player-age-gate-content\">") || this.HtmlContains(parseConfig.PageContent, "\"text\":\"This video may be inappropriate for some users.\"") || this.HtmlContains(parseConfig.PageContent, "\"reason\":\"Sign in to confirm your age\""))
				{
					string embedPageContent = base.RetrieveURL("https://www.youtube.com/embed/" + YouTubeParser.GetYouTubeId(parseConfig.Url), 0);
					if (ParserBase.TestMode)
					{
						lastPageContent = lastPageContent + "**************" + Environment.NewLine + embedPageContent + Environment.NewLine;
					}
					list = this.GetMediaLinks(embedPageContent, embedPageContent, parseConfig.Url, parseConfig.Config, true, out isVevo, out captionData);
					duration = this.GetDurationFromInfoPage(embedPageContent);
					if (list == null || list.Count == 0)
					{
						return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.RatingDisabled, parseConfig.Url, "", "");
					}
				}
			}
			string title = WebUtility.HtmlDecode(this.RetrieveTitle(parseConfig.PageContent));
			string imageUrl = YouTubeParser.GetImageUrl(parseConfig.PageContent, YouTubeParser.GetYouTubeId(parseConfig.Url));
			if (list == null || list.Count == 0)
			{
				if (YouTubeParser.SaveConsentCookie(parseConfig, base.Authenticator))
				{
					// The retry runs on a clone with Depth one lower, so parseConfig itself is
					// left unchanged.
					ParseConfig retryConfig = parseConfig.Clone();
					retryConfig.Depth--;
					return this.ParseUrl(retryConfig);
				}
				// The checks run in order, and the first match decides the reason. Only the
				// account-required branch can still fill the list.
				if (this.TestPayForAccess(parseConfig.PageContent))
				{
					return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.AccountRequired, parseConfig.Url, "", "");
				}
				if (this.TestAccountLock(parseConfig.PageContent))
				{
					return new VideoParseResult(null, null, this.GetSource(), title, 0, imageUrl, "", AuthenticationNeededReason.VideoMarkedAsSensitiveByAccount, parseConfig.Url, this.getRegionData(parseConfig.PageContent), "");
				}
				if (this.IsDeletedByUploader(parseConfig.PageContent))
				{
					return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.VideoNotFound, parseConfig.Url, "", "");
				}
				if (this.TestDashOnly(parseConfig.PageContent))
				{
					return new VideoParseResult(null, null, this.GetSource(), title, 0, imageUrl, "", AuthenticationNeededReason.DashOnlyFound, parseConfig.Url, "", "");
				}
				if (this.IsPrivateVideo(parseConfig.PageContent))
				{
					return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.AccountRequired, parseConfig.Url, "", "");
				}
				// After ApplyAccount the list may still be empty, and the result is then built
				// with no links and reason None.
				if (this.TestAccountRequired(parseConfig.PageContent))
				{
					this.ApplyAccount(parseConfig, ref isVevo, ref list);
				}
				else if (ParserBase.Online && parseConfig.PageContent.Contains("We have been receiving a large volume of requests from your network."))
				{
					if (this.OnBlock != null)
					{
						this.OnBlock(parseConfig.Url, parseConfig.Config.Format, "YouTube");
					}
					return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.Captcha, parseConfig.Url, "", "");
				}
			}
			string videoTitle = WebUtility.HtmlDecode(this.RetrieveTitle(parseConfig.PageContent));
			if (duration == 0)
			{
				duration = this.GetDurationFromInfoPage(parseConfig.PageContent);
			}
			string artist = this.GetArtist(parseConfig.PageContent, videoTitle);
			VideoParseResult result = new VideoParseResult(this.RetrieveAuthorHomePage(parseConfig.PageContent, parseConfig.Url, artist), list, this.GetSource(), title, duration, imageUrl, artist, AuthenticationNeededReason.None, parseConfig.Url, this.getRegionData(parseConfig.PageContent), captionData)
			{
				IsVevo = isVevo
			};
			if (!result.IsVevo)
			{
				// The category is the first "text" value after the "Category" label. Only Music or
				// Entertainment sets IsMusic, and Vevo results skip the test.
				Match match = Regex.Match(parseConfig.PageContent, "\"simpleText\"\\s*:\\s*\"Category\"");
				if (match.Success)
				{
					match = new Regex("\"text\"\\s*:\\s*\"(?<category>[^\"]*)\"").Match(parseConfig.PageContent, match.Index);
					if (match.Success && (match.Groups["category"].Value == "Music" || match.Groups["category"].Value == "Entertainment"))
					{
						result.IsMusic = true;
					}
				}
			}
			if (ParserBase.Online && result.Result != AuthenticationNeededReason.None && result.Result != AuthenticationNeededReason.Captcha && parseConfig.Url.Contains("6_0k_pNVrPQ"))
			{
				File.AppendAllText("Log/ParseError", string.Format("{0:HH:mm:ss tt}", DateTime.Now) + ": " + parseConfig.PageContent + "*******************************\n");
			}
			return result;
		}

		private void ApplyAccount(ParseConfig parseConfig, ref bool is_vevo, ref List<VideoLink> videos)
		{
			// Two POSTs follow. verify_age answers with a navigate endpoint. That endpoint is then
			// posted with pbj=1, together with the XSRF token, and the player response is read
			// from the JSON array that comes back.
			string apiKey = ParserBase.FindStringBetween(parseConfig.PageContent, "\"INNERTUBE_API_KEY\":\"", "\"");
			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.youtube.com/youtubei/v1/verify_age?key=" + apiKey);
			// Account cookies are attached only when the authenticator has a container and, in
			// limited mode, is not limited in trial.
			if (base.Authenticator != null && base.Authenticator.AddCookieContainer() && (!GlobalConfiguration.Instance.Limited || !base.Authenticator.IsLimitedInTrial()))
			{
				httpWebRequest.CookieContainer = base.Authenticator.GetCookieContainer();
			}
			this.AddSourceSpecificHeaders(httpWebRequest);
			httpWebRequest.ContentType = "application/json";
			httpWebRequest.Method = "POST";
			httpWebRequest.Headers["origin"] = "https://www.youtube.com";
			// The lazy match stops at the first "});", which must close the ytcfg object.
			Match match = Regex.Match(parseConfig.PageContent, "ytcfg\\.set\\((?<json>\\{.*?\\})\\);");
			if (match.Success)
			{
				object ytcfg = JsonConvert.DeserializeObject(match.Groups["json"].Value);
				string requestBody = "{\"context\":" + (ytcfg as JObject)["INNERTUBE_CONTEXT"].ToString() + ",\"nextEndpoint\":{\"urlEndpoint\":{\"url\":\"/watch?v=" + this.GetId(parseConfig.Url) + "\"}},\"setControvercy\":true}";
				string xsrfToken = (ytcfg as JObject)["XSRF_TOKEN"].ToString();
				byte[] bytes = Encoding.UTF8.GetBytes(requestBody);
				using (Stream requestStream = httpWebRequest.GetRequestStream())
				{
					requestStream.Write(bytes, 0, bytes.Length);
				}
				HttpWebResponse httpWebResponse;
				try
				{
					httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				}
				catch (Exception ex)
				{
					// Aborting releases the connection before the error propagates.
					httpWebRequest.Abort();
					throw ex;
				}
				Stream responseStream = httpWebResponse.GetResponseStream();
				Encoding encoding = ParserBase.GetEncoding();
				string responseContent = new StreamReader(responseStream, encoding).ReadToEnd();
				httpWebResponse.Close();
				object verifyResponse = JsonConvert.DeserializeObject(responseContent);
				// actions[0] must hold a navigateAction with a urlEndpoint. Otherwise indexing
				// throws.
				httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.youtube.com" + (verifyResponse as JObject)["actions"][0]["navigateAction"]["endpoint"]["urlEndpoint"]["url"].ToString() + "&pbj=1");
				if (base.Authenticator != null && base.Authenticator.AddCookieContainer() && (!GlobalConfiguration.Instance.Limited || !base.Authenticator.IsLimitedInTrial()))
				{
					httpWebRequest.CookieContainer = base.Authenticator.GetCookieContainer();
				}
				this.AddSourceSpecificHeaders(httpWebRequest);
				httpWebRequest.Method = "POST";
				httpWebRequest.Headers.Add("origin", "https://www.youtube.com");
				httpWebRequest.ContentType = "application/x-www-form-urlencoded";
				httpWebRequest.Referer = parseConfig.Url;
				requestBody = ((verifyResponse as JObject)["actions"][0]["navigateAction"]["endpoint"] as JObject).ToString(Newtonsoft.Json.Formatting.None, new JsonConverter[0]);
				// The endpoint JSON is compact, and both form fields are URL-encoded.
				requestBody = "command=" + HttpUtility.UrlEncode(requestBody) + "&session_token=" + HttpUtility.UrlEncode(xsrfToken);
				bytes = Encoding.UTF8.GetBytes(requestBody);
				using (Stream requestStream2 = httpWebRequest.GetRequestStream())
				{
					requestStream2.Write(bytes, 0, bytes.Length);
				}
				try
				{
					httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				}
				catch (Exception ex2)
				{
					httpWebRequest.Abort();
					throw ex2;
				}
				Stream responseStream2 = httpWebResponse.GetResponseStream();
				encoding = ParserBase.GetEncoding();
				responseContent = new StreamReader(responseStream2, encoding).ReadToEnd();
				httpWebResponse.Close();
				videos = this.GetLinksFromHtmlContent(this.GetPlayerResponse(responseContent), parseConfig.PageContent, parseConfig.PageContent, out is_vevo);
			}
		}

		private bool TestAccountRequired(string htmlContent)
		{
			return htmlContent.Contains("\"status\":\"CONTENT_CHECK_REQUIRED\"");
		}

		private static string GetImageUrl(string htmlContent, string videoId)
		{
			if (!ParserBase.Online && ConfigurationManager.Instance.AttachImageToMp3)
			{
				// Only image URLs that contain the video id are considered.
				MatchCollection matchCollection = Regex.Matches(htmlContent, "\\{\"url\":\"(?<image>https?[^\"]*" + videoId + "[^\"]*)\"[^\\}]*\\}");
				string bestImageUrl = null;
				int bestSize = 0;
				foreach (Match match in matchCollection)
				{
					Match widthMatch = Regex.Match(match.Value, "\"width\":(?<width>\\d+)[^\\d]");
					Match heightMatch = Regex.Match(match.Value, "\"height\":(?<height>\\d+)[^\\d]");
					if (widthMatch.Success && heightMatch.Success)
					{
						int width = int.Parse(widthMatch.Groups["width"].Value);
						int height = int.Parse(heightMatch.Groups["height"].Value);
						// Keeps the largest width + height below 1500. A 1280x720 image (2000) is
						// skipped, and 640x480 (1120) beats 320x180 (500).
						if (width + height > bestSize && width + height < 1500)
						{
							bestSize = width + height;
							bestImageUrl = Utils.ParseJsonString(match.Groups["image"].Value.Replace("\\/", "/").Replace("\\\\", "\\"));
						}
					}
				}
				if (bestImageUrl != null)
				{
					// "&rs=" and everything after it is cut off.
					if (bestImageUrl.IndexOf("&rs=") > -1)
					{
						return bestImageUrl.Substring(0, bestImageUrl.IndexOf("&rs="));
					}
					return bestImageUrl;
				}
				else
				{
					Match ogImageMatch = Regex.Match(htmlContent, "<meta\\s*property=\"og:image\"\\s*content=\"(?<image>http[^\"]*)\"");
					if (ogImageMatch.Success)
					{
						return HttpUtility.HtmlDecode(ogImageMatch.Groups["image"].Value);
					}
				}
			}
			Match thumbnailMatch = Regex.Match(htmlContent, "\"thumbnail_url\"\\s*:\\s*\"(?<image>http[^\"]+\\.jpg)\"");
			if (thumbnailMatch.Success)
			{
				return thumbnailMatch.Groups["image"].Value.Replace("\\/", "/");
			}
			// Used when the page has no thumbnail_url.
			return "https://img.youtube.com/vi/" + videoId + "/1.jpg";
		}

		public override string GetSource()
		{
			return "YouTube";
		}

		private string RetrieveAuthorHomePage(string htmlContent, string url, string artist)
		{
			// For a link the FacebookParser supports, the link itself is returned.
			if (new FacebookParser(base.Authenticator).IsUrlSupported(url))
			{
				return url;
			}
			if (!string.IsNullOrEmpty(artist))
			{
				return artist;
			}
			Match match = Regex.Match(htmlContent, "<a\\s*href=\"(?<channel>/channel/[^\"]*)\"");
			if (match.Success)
			{
				return "https://www.youtube.com" + match.Groups["channel"].Value;
			}
			return null;
		}

		private string GetArtist(string htmlContent, string videoTitle)
		{
			try
			{
				string artist = null;
				string[] sections = htmlContent.Split(new string[]
				{
					"metadata-info-title"
				}, StringSplitOptions.None);
				// sections[0] is the text before the first marker, so the loop starts at 1. A
				// later artist row overwrites an earlier one.
				for (int i = 1; i < sections.Length; i++)
				{
					string[] parts = sections[i].Split(new string[]
					{
						"</span>"
					}, StringSplitOptions.None);
					if (parts[0].ToLower().Contains("artist") && parts.Length > 1)
					{
						foreach (string piece in parts[1].Split(new char[]
						{
							'>'
						}))
						{
							// Takes the first non-empty text between a '>' and the next '<' after
							// the artist label.
							artist = piece.Split(new char[]
							{
								'<'
							})[0].Trim();
							if (artist != "")
							{
								break;
							}
						}
					}
				}
				if (string.IsNullOrEmpty(artist))
				{
					// Fallback order: the meta description, then the Main Artist, Performance and
					// Composer lines of the description, then a "title · artist" line.
					Match match = Regex.Match(htmlContent, "<meta[^>]*name=\"description\"[^>]*content=\"Music video by (?<artist>[^\"]*) performing");
					if (match.Success)
					{
						artist = match.Groups["artist"].Value;
					}
					else
					{
						match = Regex.Match(htmlContent, "\"shortDescription\"\\s*:\\s*\"(?<description>[^\"]*)\"");
						if (match.Success)
						{
							string description = Utils.ParseJsonString(match.Groups["description"].Value.Replace("\\n", "\n"));
							match = Regex.Match(description, "(\n|^)Main\\s+Artist:\\s*(?<artist>.+)($|\n)");
							if (match.Success)
							{
								artist = match.Groups["artist"].Value;
							}
							if (artist == null)
							{
								match = Regex.Match(description, "(\n|^)Performance:\\s*(?<artist>.+)($|\n)");
								if (match.Success)
								{
									artist = match.Groups["artist"].Value;
								}
							}
							if (artist == null)
							{
								match = Regex.Match(description, "(\n|^)Composer:\\s*(?<artist>.+)($|\n)");
								if (match.Success)
								{
									artist = match.Groups["artist"].Value;
								}
							}
							if (artist == null)
							{
								// The title is escaped so that its regex characters match
								// literally.
								match = Regex.Match(description, "(\n|^)" + Regex.Escape(videoTitle) + "\\s*·\\s+(?<artist>.+)($|\n)");
								if (match.Success)
								{
									artist = match.Groups["artist"].Value;
								}
							}
						}
						if (artist == null)
						{
							match = Regex.Match(htmlContent, "Music video by (?<artist>[^\"]*) performing");
							// A "Music video by" text found anywhere in the page counts only when
							// the title contains that artist.
							if (match.Success && videoTitle.ToLower().Contains(Utils.ParseJsonString(match.Groups["artist"].Value).ToLower()))
							{
								artist = Utils.ParseJsonString(match.Groups["artist"].Value);
							}
							else
							{
								artist = this.RetrieveArtistAlternativeWay(htmlContent);
							}
						}
					}
				}
				// Splits on " - " first and falls back to '-'. A part is chosen only when it
				// appears more than 5 times more often than the other. For example, counts of 20
				// and 3 pick the first part.
				if (artist == null)
				{
					string[] titleParts = videoTitle.Split(new string[]
					{
						" - "
					}, StringSplitOptions.None);
					if (titleParts.Length == 1)
					{
						titleParts = videoTitle.Split(new char[]
						{
							'-'
						});
					}
					if (titleParts.Length > 1)
					{
						string firstPart = titleParts[0].Trim();
						string secondPart = titleParts[1].Trim();
						if (artist == null)
						{
							string lowerHtml = htmlContent.ToLower();
							int firstPartCount = lowerHtml.Split(new string[]
							{
								firstPart.ToLower()
							}, StringSplitOptions.RemoveEmptyEntries).Length;
							int secondPartCount = lowerHtml.Split(new string[]
							{
								secondPart.ToLower()
							}, StringSplitOptions.RemoveEmptyEntries).Length;
							if (firstPartCount > secondPartCount + 5)
							{
								artist = firstPart;
							}
							else if (secondPartCount > firstPartCount + 5)
							{
								artist = secondPart;
							}
						}
					}
				}
				if (artist == null)
				{
					return null;
				}
				return WebUtility.HtmlDecode(artist);
			}
			catch
			{
			}
			return null;
		}

		private string RetrieveArtistAlternativeWay(string htmlContent)
		{
			string[] array = htmlContent.Split(new string[]
			{
				" by <"
			}, StringSplitOptions.RemoveEmptyEntries);
			// The page must contain exactly one " by <". With none or several, null is returned.
			if (array.Length == 2)
			{
				string afterBy = "<" + array[1];
				string linkHtml = afterBy.Substring(0, afterBy.IndexOf("</"));
				return HttpUtility.HtmlDecode(linkHtml.Substring(linkHtml.LastIndexOf('>') + 1));
			}
			return null;
		}

		public override long GetBytesPerRequest(long fileSize, long length)
		{
			return long.MaxValue;
		}

		public static string GetYouTubeId(string url)
		{
			// Only one trailing slash is removed.
			if (url.EndsWith("/"))
			{
				url = url.Substring(0, url.Length - 1);
			}
			if (url.Contains("y2u.be/"))
			{
				string[] parts = url.Split(new string[]
				{
					"y2u.be/"
				}, StringSplitOptions.RemoveEmptyEntries);
				return parts[parts.Length - 1].Split(new char[]
				{
					'?'
				})[0];
			}
			if (url.Contains("youtu.be/"))
			{
				string[] parts = url.Split(new string[]
				{
					"youtu.be/"
				}, StringSplitOptions.RemoveEmptyEntries);
				return parts[parts.Length - 1].Split(new char[]
				{
					'?'
				})[0];
			}
			if (url.Contains("youtube.com/embed/"))
			{
				string[] parts = url.Split(new string[]
				{
					"youtube.com/embed/"
				}, StringSplitOptions.RemoveEmptyEntries);
				return parts[parts.Length - 1].Split(new char[]
				{
					'/'
				})[0].Split(new char[]
				{
					'?'
				})[0];
			}
			if (url.Contains("youtube.com/shorts/"))
			{
				string[] parts = url.Split(new string[]
				{
					"youtube.com/shorts/"
				}, StringSplitOptions.RemoveEmptyEntries);
				return parts[parts.Length - 1].Split(new char[]
				{
					'/'
				})[0].Split(new char[]
				{
					'?'
				})[0];
			}
			if (url.Contains("youtube.com/podcast/"))
			{
				string[] parts = url.Split(new string[]
				{
					"youtube.com/podcast/"
				}, StringSplitOptions.RemoveEmptyEntries);
				return parts[parts.Length - 1].Split(new char[]
				{
					'/'
				})[0].Split(new char[]
				{
					'?'
				})[0];
			}
			if (url.Contains("i.ytimg.com/"))
			{
				// The id is the second path segment. For example,
				// "i.ytimg.com/vi/abc/hqdefault.jpg" gives "abc". A path with fewer segments
				// throws IndexOutOfRangeException.
				return url.Split(new string[]
				{
					"i.ytimg.com/"
				}, StringSplitOptions.None)[1].Split(new char[]
				{
					'/'
				})[1];
			}
			if (url.Contains("youtube.com/v/"))
			{
				return url.Split(new string[]
				{
					"youtube.com/v/"
				}, StringSplitOptions.None)[1].Split(new char[]
				{
					'/'
				})[0].Split(new char[]
				{
					'&'
				})[0];
			}
			// Every other form takes the v parameter, up to the next '&'.
			return ParserBase.FindStringBetween(url, "v=", '&');
		}

		private int GetDurationFromInfoPage(string infoPageContent)
		{
			// length_seconds is tried before lengthSeconds. The value runs up to the next ','.
			// Quotes and a closing '}' are stripped, so "\"212\"}" gives 212.
			string lengthSeconds = ParserBase.FindStringBetween(infoPageContent, "\"length_seconds\":", ',');
			if (lengthSeconds == null)
			{
				lengthSeconds = ParserBase.FindStringBetween(infoPageContent, "\"lengthSeconds\":", ',');
			}
			if (lengthSeconds != null)
			{
				lengthSeconds = lengthSeconds.Trim();
				lengthSeconds = lengthSeconds.Replace("\"", "");
				int result;
				try
				{
					result = Utils.ParseInt(lengthSeconds.Split(new char[]
					{
						'}'
					})[0].Replace("\"", ""));
				}
				catch (FormatException)
				{
					// An unparseable value gives a duration of 0.
					result = 0;
				}
				return result;
			}
			return 0;
		}

		private string RetrieveTitle(string htmlContent)
		{
			string[] array = htmlContent.Split(new string[]
			{
				"eow-title"
			}, StringSplitOptions.RemoveEmptyEntries);
			// With "eow-title" markup, the title attribute is used. Otherwise the title is
			// searched for in the JSON.
			if (array.Length > 1)
			{
				string title = ParserBase.FindStringBetween(array[1], "title=\"", '"');
				if (title != null)
				{
					return WebUtility.HtmlDecode(title);
				}
			}
			else
			{
				// Matches a title inside JSON that is itself embedded in a string, where the
				// quotes are backslash-escaped.
				Match match = Regex.Match(htmlContent, "\\\\\"title\\\\\"\\s*:\\s*\\\\\"(?<title>.*?[^\\\\])\\\\\"");
				if (match.Success)
				{
					return Utils.ParseJsonString(Regex.Unescape(match.Groups["title"].Value)).Replace("\\/", "/").Replace("\\\"", "");
				}
				// Everything from the first subMenuItems array to its first ']' is cut out, so
				// titles inside that array are never picked.
				int subMenuStart = htmlContent.IndexOf("\"subMenuItems\":[");
				if (subMenuStart > -1)
				{
					int subMenuEnd = htmlContent.IndexOf(']', subMenuStart);
					htmlContent = htmlContent.Substring(0, subMenuStart) + htmlContent.Substring(subMenuEnd + 1);
				}
				match = Regex.Match(htmlContent, "\\{[^\\}]*\"videoId\"[^\\}]*\"title\"\\s*:\\s*\"(?<title>.*?[^\\\\])\"");
				if (match.Success)
				{
					return Utils.ParseJsonString(match.Groups["title"].Value).Replace("\\/", "/").Replace("\\\"", "");
				}
				foreach (Match titleMatch in Regex.Matches(htmlContent, "\"title\"\\s*:\\s*\"(?<title>.*?[^\\\\])\""))
				{
					// Skips the placeholder "Download unavailable".
					if (!(titleMatch.Groups["title"].Value == "Download unavailable"))
					{
						return titleMatch.Groups["title"].Value;
					}
				}
			}
			// The title used when nothing is found.
			return "YouTube TalmeZo";
		}

		private List<VideoLink> GetMediaLinks(string playerResponse, string videoInfo, string pageUrl, TaskConfig taskConfig, bool embedContent, out bool is_vevo, out string captionData)
		{
			captionData = "";
			List<VideoLink> list;
			// The Windows XP configuration and embed content go through get_video_info. Other
			// pages read the stream maps of the page itself.
			if (this.isWindowsXP || embedContent)
			{
				list = this.GetLinks(playerResponse, videoInfo, pageUrl, taskConfig, out is_vevo);
			}
			else
			{
				list = this.GetLinksNonLocal(playerResponse, videoInfo, taskConfig, out is_vevo);
			}
			if (list == null && !ParserBase.Online)
			{
				Match match = Regex.Match(playerResponse, "\\\\?\"hlsManifestUrl\\\\?\"\\s*:\\s*\\\\?\"(?<link>[^\"]*)\"");
				if (match.Success)
				{
					List<VideoLink> liveLinks = new List<VideoLink>();
					// Separated live mode tries the DASH live links first. The HLS variants are
					// used only when it finds none.
					if (ConfigurationManager.Instance.LiveVideoMode == LiveVideoMode.Separated)
					{
						liveLinks = this.GetMediaLinks(playerResponse, new List<int>(), true, out is_vevo);
					}
					if (liveLinks.Count == 0)
					{
						string hlsManifestUrl = match.Groups["link"].Value.Replace("\\/", "/").Trim(new char[]
						{
							'\\'
						});
						foreach (Match variantMatch in Regex.Matches(this.RetrieveURL(hlsManifestUrl, 0), "RESOLUTION=\\d+x(?<quality>\\d+)[^\n]*\n(?<link>[^\n]*)\n"))
						{
							MatchCollection matchCollection = Regex.Matches(this.RetrieveURL(variantMatch.Groups["link"].Value, 0), "\n(?<segLink>https://[^\n]*)\n");
							List<string> segmentUrls = new List<string>();
							foreach (Match match3 in matchCollection)
							{
								segmentUrls.Add(match3.Groups["segLink"].Value);
							}
							// The link is the variant playlist URL. Its height comes from
							// RESOLUTION.
							liveLinks.Add(new VideoLink(variantMatch.Groups["link"].Value, new FormatInfo("mp4", int.Parse(variantMatch.Groups["quality"].Value), 128, false, false)));
						}
					}
					if (liveLinks.Count > 0)
					{
						list = liveLinks;
					}
				}
				else
				{
					list = this.GetMediaLinks(playerResponse, playerResponse, playerResponse, "0026url_encoded_fmt_stream_map=(?<url>[^\\\\]+)\\\\\\\\", "", true, taskConfig, out is_vevo);
				}
			}
			// Unless the first link is live, the InnerTube clients are asked in turn: VisionOS,
			// then Android, then iOS. The first non-empty answer is used, and its captions replace
			// captionData.
			if (list == null || list.Count <= 0 || !list[0].IsLive)
			{
				List<VideoLink> list4 = new List<VideoLink>();
				List<VideoLink> innerTubeLinks = this.RetrieveVisionOSLinks(playerResponse, pageUrl, taskConfig, ref is_vevo, out captionData);
				if (innerTubeLinks.Count == 0)
				{
					innerTubeLinks = this.RetrieveAndroidLinks(playerResponse, pageUrl, taskConfig, ref is_vevo, out captionData);
				}
				if (innerTubeLinks.Count == 0)
				{
					innerTubeLinks = this.RetrieveIOSLinks(playerResponse, pageUrl, taskConfig, ref is_vevo, out captionData);
				}
				List<int> ignore = this.RetrieveIds(list4);
				for (int i = innerTubeLinks.Count - 1; i >= 0; i--)
				{
					if (ignore.Contains(innerTubeLinks[i].Itag))
					{
						innerTubeLinks.RemoveAt(i);
					}
				}
				List<VideoLink> combinedLinks = new List<VideoLink>();
				combinedLinks.AddRange(list4);
				combinedLinks.AddRange(innerTubeLinks);
				if (list == null)
				{
					list = combinedLinks;
				}
				else
				{
					// InnerTube links take the place of legacy links that have the same itag.
					ignore = this.RetrieveIds(combinedLinks);
					for (int j = list.Count - 1; j >= 0; j--)
					{
						if (ignore.Contains(list[j].Itag))
						{
							list.RemoveAt(j);
						}
					}
					list.AddRange(combinedLinks);
				}
			}
			// The last resort is the player response embedded in the page.
			if (list == null || list.Count == 0)
			{
				list = this.GetLinksFromHtmlContent(this.ExtractPlayerResponseFromHtmlContent(playerResponse), playerResponse, videoInfo, out is_vevo);
			}
			return list;
		}

		/// <summary>
		/// Any failure, including a null Authenticator, gives five nulls. The player request is
		/// then sent without X-Goog-Visitor-Id.
		/// </summary>
		private (string VisitorData, string RemoteHost, string EmbeddedPlayerEncryptedContext, string AppInstallData, string DeviceExperimentId) GetVisitorData(string videoId)
		{
			try
			{
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.youtube.com/tv");
				httpWebRequest.Method = "GET";
				httpWebRequest.UserAgent = "Mozilla/5.0 (ChromiumStylePlatform) Cobalt/Version";
				httpWebRequest.Accept = "*/*";
				httpWebRequest.Headers.Set(HttpRequestHeader.AcceptLanguage, "en");
				httpWebRequest.Headers.Set(HttpRequestHeader.AcceptEncoding, "gzip, deflate");
				httpWebRequest.Headers.Add("Cookie", "GPS=1; YSC=YOUR_YSC; VISITOR_PRIVACY_METADATA=YOUR_VISITOR_PRIVACY_METADATA; __Secure-ROLLOUT_TOKEN=YOUR_ROLLOUT_TOKEN; __Secure-YT_DERP=YOUR_YT_DERP; DEVICE_INFO=YOUR_DEVICE_INFO; VISITOR_INFO1_LIVE=YOUR_VISITOR_INFO1_LIVE; __Secure-YT_TVFAS=YOUR_YT_TVFAS");
				httpWebRequest.AutomaticDecompression = (DecompressionMethods.GZip | DecompressionMethods.Deflate);
				httpWebRequest.CookieContainer = base.Authenticator.GetCookieContainer();
				HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				Stream responseStream = httpWebResponse.GetResponseStream();
				Encoding encoding = ParserBase.GetEncoding();
				StreamReader streamReader = new StreamReader(responseStream, encoding);
				string tvPageContent = streamReader.ReadToEnd();
				streamReader.Close();
				httpWebResponse.Close();
				string visitorData = null;
				string remoteHost = null;
				// Singleline mode lets the ytcfg object span lines. The lazy match ends at the
				// first "});".
				Match match = Regex.Match(tvPageContent, "ytcfg\\.set\\(\\{(.+?)\\}\\);", RegexOptions.Singleline);
				if (match.Success)
				{
					string ytcfgJson = match.Groups[1].Value;
					Match visitorDataMatch = Regex.Match(ytcfgJson, "\"visitorData\"\\s*:\\s*\"([^\"]+)\"");
					if (visitorDataMatch.Success)
					{
						visitorData = visitorDataMatch.Groups[1].Value;
					}
					Match remoteHostMatch = Regex.Match(ytcfgJson, "\"remoteHost\"\\s*:\\s*\"([^\"]+)\"");
					if (remoteHostMatch.Success)
					{
						remoteHost = remoteHostMatch.Groups[1].Value;
					}
				}
				string embeddedPlayerEncryptedContext = null;
				string appInstallData = null;
				string deviceExperimentId = null;
				HttpWebRequest httpWebRequest2 = (HttpWebRequest)WebRequest.Create("https://www.youtube.com/embed/" + videoId + "?html5=1");
				httpWebRequest2.Method = "GET";
				httpWebRequest2.UserAgent = "Mozilla/5.0 (Windows NT 6.3; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/33.0.1750.117 Safari/537.36";
				httpWebRequest2.Accept = "*/*";
				httpWebRequest2.Headers.Set(HttpRequestHeader.AcceptLanguage, "en");
				httpWebRequest2.Headers.Add("Cookie", "GPS=1; YSC=YOUR_YSC; VISITOR_PRIVACY_METADATA=YOUR_VISITOR_PRIVACY_METADATA; __Secure-ROLLOUT_TOKEN=YOUR_ROLLOUT_TOKEN; __Secure-YT_TVFAS=YOUR_YT_TVFAS; VISITOR_INFO1_LIVE=YOUR_VISITOR_INFO1_LIVE; DEVICE_INFO=YOUR_DEVICE_INFO");
				httpWebRequest2.AutomaticDecompression = (DecompressionMethods.GZip | DecompressionMethods.Deflate);
				HttpWebResponse httpWebResponse2 = (HttpWebResponse)httpWebRequest2.GetResponse();
				StreamReader streamReader2 = new StreamReader(httpWebResponse2.GetResponseStream(), encoding);
				string embedPageContent = streamReader2.ReadToEnd();
				streamReader2.Close();
				httpWebResponse2.Close();
				Match encryptedContextMatch = Regex.Match(embedPageContent, "\"embeddedPlayerEncryptedContext\"\\s*:\\s*\"([^\"]+)\"");
				if (encryptedContextMatch.Success)
				{
					embeddedPlayerEncryptedContext = encryptedContextMatch.Groups[1].Value;
				}
				Match installDataMatch = Regex.Match(embedPageContent, "\"appInstallData\"\\s*:\\s*\"([^\"]+)\"");
				if (installDataMatch.Success)
				{
					appInstallData = installDataMatch.Groups[1].Value;
				}
				Match experimentIdMatch = Regex.Match(embedPageContent, "\"deviceExperimentId\"\\s*:\\s*\"([^\"]+)\"");
				if (experimentIdMatch.Success)
				{
					deviceExperimentId = experimentIdMatch.Groups[1].Value;
				}
				// The shown callers read only VisitorData.
				return (visitorData, remoteHost, embeddedPlayerEncryptedContext, appInstallData, deviceExperimentId);
			}
			catch (Exception)
			{
				return (null, null, null, null, null);
			}
		}

		private List<VideoLink> RetrieveAndroidLinks(string originalContent, string pageUrl, TaskConfig taskConfig, ref bool is_vevo, out string captionData)
		{
			string visitorData = this.GetVisitorData(this.GetId(pageUrl)).VisitorData;
			// signatureTimestamp comes from the page's STS and is inserted unquoted, as a number.
			string requestBody = "{\"context\": {\"client\": {\"clientName\": \"ANDROID_VR\", \"clientVersion\": \"1.65.10\", \"deviceMake\": \"Oculus\", \"deviceModel\": \"Quest 3\", \"androidSdkVersion\": 32, \"userAgent\": \"com.google.android.apps.youtube.vr.oculus/1.65.10 (Linux; U; Android 12L; eureka-user Build/SQ3A.220605.009.A1) gzip\", \"osName\": \"Android\", \"osVersion\": \"12L\", \"hl\": \"en\", \"timeZone\": \"UTC\", \"utcOffsetMinutes\": 0}}, \"videoId\": \"" + this.GetId(pageUrl) + "\", \"playbackContext\": {\"contentPlaybackContext\": {\"html5Preference\": \"HTML5_PREF_WANTS\", \"signatureTimestamp\": " + YouTubeParser.GetSignatureTimestamp(originalContent) + "}}, \"contentCheckOk\": true, \"racyCheckOk\": true}";
			string userAgent = "com.google.android.apps.youtube.vr.oculus/1.65.10 (Linux; U; Android 12L; eureka-user Build/SQ3A.220605.009.A1) gzip";
			// The client number and version become the X-YouTube-Client-Name and
			// X-YouTube-Client-Version headers. They pair with clientName and clientVersion in the
			// body.
			return this.RetrieveInnerTubeLinks(originalContent, requestBody, taskConfig, visitorData, true, this.GetId(pageUrl), userAgent, "28", "1.65.10", ref is_vevo, out captionData);
		}

		private List<VideoLink> RetrieveIOSLinks(string originalContent, string pageUrl, TaskConfig taskConfig, ref bool is_vevo, out string captionData)
		{
			string visitorData = this.GetVisitorData(this.GetId(pageUrl)).VisitorData;
			string requestBody = "{\"context\": {\"client\": {\"clientName\": \"IOS\", \"clientVersion\": \"20.10.4\", \"deviceMake\": \"Apple\", \"deviceModel\": \"iPhone16,2\", \"userAgent\": \"com.google.ios.youtube/20.10.4 (iPhone16,2; U; CPU iOS 18_3_2 like Mac OS X;)\", \"osName\": \"iPhone\", \"osVersion\": \"18.3.2.22D82\", \"hl\": \"en\", \"timeZone\": \"UTC\", \"utcOffsetMinutes\": 0}}, \"videoId\": \"" + this.GetId(pageUrl) + "\", \"playbackContext\": {\"contentPlaybackContext\": {\"html5Preference\": \"HTML5_PREF_WANTS\", \"signatureTimestamp\": " + YouTubeParser.GetSignatureTimestamp(originalContent) + "}}, \"contentCheckOk\": true, \"racyCheckOk\": true}";
			string userAgent = "com.google.ios.youtube/20.10.4 (iPhone16,2; U; CPU iOS 18_3_2 like Mac OS X;)";
			return this.RetrieveInnerTubeLinks(originalContent, requestBody, taskConfig, visitorData, true, this.GetId(pageUrl), userAgent, "5", "20.10.4", ref is_vevo, out captionData);
		}

		private List<VideoLink> RetrieveVisionOSLinks(string originalContent, string pageUrl, TaskConfig taskConfig, ref bool is_vevo, out string captionData)
		{
			string visitorData = this.GetVisitorData(this.GetId(pageUrl)).VisitorData;
			string requestBody = "{\"context\": {\"client\": {\"clientName\": \"VISIONOS\", \"clientVersion\": \"1.02\", \"deviceMake\": \"Apple\", \"deviceModel\": \"RealityDevice14,1\", \"userAgent\": \"com.google.ios.youtube/8.12.0 (RealityDevice14,1; U; visionOS 2.4)\", \"osName\": \"visionOS\", \"osVersion\": \"2.4\", \"hl\": \"en\", \"timeZone\": \"UTC\", \"utcOffsetMinutes\": 0}}, \"videoId\": \"" + this.GetId(pageUrl) + "\", \"playbackContext\": {\"contentPlaybackContext\": {\"html5Preference\": \"HTML5_PREF_WANTS\", \"signatureTimestamp\": " + YouTubeParser.GetSignatureTimestamp(originalContent) + "}}, \"contentCheckOk\": true, \"racyCheckOk\": true}";
			string userAgent = "Mozilla/5.0 (Macintosh; Intel Mac OS X 15_7_3) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/26.0 Safari/605.1.15";
			return this.RetrieveInnerTubeLinks(originalContent, requestBody, taskConfig, visitorData, true, this.GetId(pageUrl), userAgent, "101", "1.02", ref is_vevo, out captionData);
		}

		private List<VideoLink> RetrieveWebLinks(string originalContent, string pageUrl, TaskConfig taskConfig, ref bool is_vevo, out string captionData)
		{
			string visitorData = this.GetVisitorData(this.GetId(pageUrl)).VisitorData;
			string requestBody = "{\"context\": {\"client\": {\"clientName\": \"WEB\", \"clientVersion\": \"2.20260114.08.00\", \"userAgent\": \"Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/15.5 Safari/605.1.15,gzip(gfe)\", \"hl\": \"en\", \"timeZone\": \"UTC\", \"utcOffsetMinutes\": 0}}, \"videoId\": \"" + this.GetId(pageUrl) + "\", \"playbackContext\": {\"contentPlaybackContext\": {\"html5Preference\": \"HTML5_PREF_WANTS\", \"signatureTimestamp\": " + YouTubeParser.GetSignatureTimestamp(originalContent) + "}}, \"contentCheckOk\": true, \"racyCheckOk\": true}";
			string userAgent = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/15.5 Safari/605.1.15,gzip(gfe)";
			return this.RetrieveInnerTubeLinks(originalContent, requestBody, taskConfig, visitorData, true, this.GetId(pageUrl), userAgent, "1", "2.20260114.08.00", ref is_vevo, out captionData);
		}

		private List<VideoLink> RetrieveInnerTubeLinks(string htmlContent, string requestBody, TaskConfig taskConfig, string visitorId, bool includeAdaptiveFormats, string videoId, string userAgent, string clientNameNumber, string clientVersion, ref bool isVevo, out string captionData)
		{
			captionData = "";
			try
			{
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.youtube.com/youtubei/v1/player?prettyPrint=false");
				if (base.Authenticator != null && base.Authenticator.AddCookieContainer() && (!GlobalConfiguration.Instance.Limited || !base.Authenticator.IsLimitedInTrial()))
				{
					httpWebRequest.CookieContainer = base.Authenticator.GetCookieContainer();
				}
				httpWebRequest.Method = "POST";
				httpWebRequest.UserAgent = userAgent;
				httpWebRequest.Referer = "https://www.youtube.com/watch?v=" + videoId;
				httpWebRequest.ContentType = "application/json";
				if (visitorId != null)
				{
					httpWebRequest.Headers.Add("X-Goog-Visitor-Id", visitorId);
					if (base.m_WriteDebugLog)
					{
						string debugLogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\YouTubeTalmeZo\\DebugLog.txt";
						File.AppendAllText(debugLogPath, "X-Goog-Visitor-Id:" + Environment.NewLine);
						File.AppendAllText(debugLogPath, "visitorId:" + visitorId + Environment.NewLine);
					}
				}
				httpWebRequest.Headers["X-YouTube-Client-Name"] = clientNameNumber;
				httpWebRequest.Headers["X-YouTube-Client-Version"] = clientVersion;
				httpWebRequest.Headers["Origin"] = "https://www.youtube.com";
				httpWebRequest.Headers.Set(HttpRequestHeader.AcceptLanguage, "en-us,en;q=0.5");
				httpWebRequest.Headers["Sec-Fetch-Mode"] = "navigate";
				httpWebRequest.CookieContainer = base.Authenticator.GetCookieContainer();
				httpWebRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
				httpWebRequest.AutomaticDecompression = (DecompressionMethods.GZip | DecompressionMethods.Deflate);
				byte[] bytes = Encoding.UTF8.GetBytes(requestBody);
				using (Stream requestStream = httpWebRequest.GetRequestStream())
				{
					requestStream.Write(bytes, 0, bytes.Length);
				}
				// A non-success status throws a WebException. The catch turns it into an empty
				// list, so the caller moves on to the next client.
				HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				httpWebRequest.CookieContainer = base.Authenticator.GetCookieContainer();
				using Stream responseStream = httpWebResponse.GetResponseStream();
				Encoding encoding = ParserBase.GetEncoding();
				string playerResponse = new StreamReader(responseStream, encoding).ReadToEnd();
				httpWebResponse.Close();
				if (base.m_WriteDebugLog)
				{
					string debugLogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\YouTubeTalmeZo\\DebugLog.txt";
					File.AppendAllText(debugLogPath, "ANDROID LINK:" + Environment.NewLine);
					File.AppendAllText(debugLogPath, "Content:" + playerResponse + Environment.NewLine);
				}
				// Captions are taken from this client's answer.
				captionData = this.GetCaptionTrackFromPlayerResponse(playerResponse);
				// htmlContent goes in twice because the player script needed to decipher s and n
				// is located through it.
				return this.GetMediaLinksNonLocal(htmlContent, htmlContent, taskConfig, ref isVevo, playerResponse, includeAdaptiveFormats);
			}
			catch (Exception ex)
			{
				if (base.m_WriteDebugLog)
				{
					this.WriteError(ex);
				}
				captionData = "";
				return new List<VideoLink>();
			}
		}

		private string ExtractPlayerResponseFromHtmlContent(string htmlContent)
		{
			// This is the older ytplayer.config form, where player_response sits inside args as a
			// string.
			Match match = Regex.Match(htmlContent, "ytplayer\\.config\\s*=\\s*(?<json>\\{.*?\\});ytplayer");
			if (match.Success)
			{
				JObject jobject = JsonConvert.DeserializeObject(match.Groups["json"].Value) as JObject;
				return jobject["args"]["player_response"].ToString();
			}
			// The lazy match ends at the first "}};" followed by "var".
			match = Regex.Match(htmlContent, "ytInitialPlayerResponse\\s*=\\s*(?<json>\\{.*?\\}\\});\\s*var");
			if (match.Success)
			{
				return match.Groups["json"].Value;
			}
			return null;
		}

		private string GetPlayerResponse(string webResponse)
		{
			// The answer must be a JSON array. The first element holding playerResponse is used,
			// and "" is returned when there is none.
			foreach (JToken token in (JsonConvert.DeserializeObject(webResponse) as JArray))
			{
				JObject jobject = (JObject)token;
				if (jobject["playerResponse"] != null)
				{
					return jobject["playerResponse"].ToString();
				}
			}
			return "";
		}

		private List<VideoLink> GetLinksFromHtmlContent(string playerResponse, string htmlContent, string videoInfo, out bool is_vevo)
		{
			is_vevo = false;
			if (playerResponse != null)
			{
				// Adaptive formats are left out here. Offline, DASH manifest links replace entries
				// that share their itag.
				List<VideoLink> list = this.GetMediaLinksNonLocal(htmlContent, videoInfo, null, ref is_vevo, playerResponse, false);
				if (!ParserBase.Online)
				{
					bool dashIsVevo;
					List<VideoLink> dashLinks = this.GetMediaLinks(htmlContent, new List<int>(), false, out dashIsVevo);
					if (dashIsVevo)
					{
						is_vevo = true;
					}
					List<int> dashItags = this.RetrieveIds(dashLinks);
					list = (from video in list
					where !dashItags.Contains(video.Itag)
					select video).ToList<VideoLink>();
					list.AddRange(dashLinks);
				}
				return list;
			}
			return null;
		}

		private List<VideoLink> GetMediaLinksNonLocal(string ytPlayerConfig, string htmlContent, TaskConfig taskConfig, ref bool isVevo, string playerResponse, bool includeAdaptiveFormats = true)
		{
			JObject jobject = JsonConvert.DeserializeObject(playerResponse) as JObject;
			List<VideoLink> list = new List<VideoLink>();
			if (jobject != null && jobject["streamingData"] != null)
			{
				if (includeAdaptiveFormats && jobject["streamingData"]["adaptiveFormats"] != null)
				{
					JArray streamInfoArray = jobject["streamingData"]["adaptiveFormats"] as JArray;
					list.AddRange(this.CreateVideoLinks(streamInfoArray, ytPlayerConfig, htmlContent, ref isVevo));
				}
				if (jobject["streamingData"]["hlsManifestUrl"] != null)
				{
					string hlsManifest = this.RetrieveURL(jobject["streamingData"]["hlsManifestUrl"].ToString(), 0);
					Regex playlistUrlRegex = new Regex("https?:\\/\\/[^\\s\\\"]+\\.m3u8?", RegexOptions.Compiled);
					// Every .m3u8 URL in the manifest is checked. Only those with an "/itag/N/"
					// path whose itag is in the known table become links. Each link holds every
					// http(s) URL of its playlist.
					foreach (string playlistUrl in (from Match m in playlistUrlRegex.Matches(hlsManifest)
					select m.Value).ToList<string>())
					{
						Regex itagRegex = new Regex("/itag/(\\d+)/", RegexOptions.Compiled);
						Match match = itagRegex.Match(playlistUrl);
						if (match.Success)
						{
							int itag = int.Parse(match.Groups[1].Value);
							if (KnownYouTubeFormats.GetFormatInfoForYouTubeItag(itag) != null)
							{
								string playlistContent = this.RetrieveURL(playlistUrl, 0);
								Regex segmentUrlRegex = new Regex("https?:\\/\\/[^\\s\"]+", RegexOptions.Compiled);
								List<string> segmentUrls = (from Match m in segmentUrlRegex.Matches(playlistContent)
								select m.Value).ToList<string>();
								list.Add(new VideoLink(segmentUrls, KnownYouTubeFormats.GetFormatInfoForYouTubeItag(itag), itag, null, false, null));
							}
						}
					}
				}
			}
			return list;
		}

		private bool NeedToFilterDashMedia(TaskConfig taskConfig)
		{
			return taskConfig is VideoTaskConfig && VideoTask.CalculateVideoQuality(((VideoTaskConfig)taskConfig).VideoQuality) > 720;
		}

		private List<VideoLink> CreateVideoLinks(JArray streamInfoArray, string ytPlayerConfig, string htmlContent, ref bool isVevo)
		{
			List<VideoLink> list = new List<VideoLink>();
			foreach (JToken token in streamInfoArray)
			{
				JObject jobject = (JObject)token;
				bool linkIsVevo;
				int bitrate;
				int streamType;
				VideoLink videoLinkFromStreamInfo = this.GetVideoLinkFromStreamInfo(jobject, ytPlayerConfig, htmlContent, out linkIsVevo, out bitrate, out streamType);
				bool linkMissing;
				this.FinalizeVideoLinkCreation(list, videoLinkFromStreamInfo, linkIsVevo, ref isVevo, bitrate, streamType, out linkMissing);
				if (linkMissing)
				{
					// One unusable entry discards the whole array, and null is returned.
					return null;
				}
			}
			return list;
		}

		private List<VideoLink> GetLinks(string ytPlayerConfig, string playerResponse, string pageUrl, TaskConfig taskConfig, out bool is_vevo)
		{
			is_vevo = false;
			// With no STS on the page, the parameter goes out as "&sts=" with no value.
			string stsParameter = "&sts=" + YouTubeParser.GetSignatureTimestamp(ytPlayerConfig);
			List<VideoLink> list = null;
			string videoId = YouTubeParser.GetYouTubeId(pageUrl);
			try
			{
				string infoPage = this.RetrieveURL(string.Concat(new string[]
				{
					"https://www.youtube.com/get_video_info?video_id=",
					videoId,
					stsParameter,
					"&disable_polymer=true&eurl=https%3A%2F%2Fyoutube.googleapis.com%2Fv%2F",
					videoId
				}), 0);
				list = this.GetMediaLinks(infoPage, playerResponse, ytPlayerConfig, "(&|^)url_encoded_fmt_stream_map=(?<url>[^&]+)(&|$)", "(&|^)adaptive_fmts=(?<url>[^&]+)(&|$)", true, taskConfig, out is_vevo);
				if (list == null || list.Count == 0)
				{
					string playerResponseFromInfoPage = this.GetPlayerResponseFromInfoPage(infoPage);
					if (playerResponseFromInfoPage != null)
					{
						list = this.GetMediaLinksNonLocal(ytPlayerConfig, playerResponse, null, ref is_vevo, playerResponseFromInfoPage, true);
					}
				}
			}
			catch
			{
			}
			return list;
		}

		private static string GetSignatureTimestamp(string htmlContent)
		{
			// The STS digits must be followed by a non-digit.
			return Regex.Match(htmlContent, "\"STS\"\\s*:\\s*(?<sts>\\d+)[^\\d]").Success ? Regex.Match(htmlContent, "\"STS\"\\s*:\\s*(?<sts>\\d+)[^\\d]").Groups["sts"].Value : "";
		}

		private List<VideoLink> GetLinksNonLocal(string ytPlayerConfig, string htmlContent, TaskConfig taskConfig, out bool isVevo)
		{
			return this.GetMediaLinks(ytPlayerConfig, ytPlayerConfig, ytPlayerConfig, "\"url_encoded_fmt_stream_map\"\\s*:\\s*\"(?<url>[^\"]+)\"", "\"adaptive_fmts\"\\s*:\\s*\"(?<url>[^\"]+)\"", false, taskConfig, out isVevo);
		}

		private List<VideoLink> GetMediaLinks(string playerResponse, string ytPlayerConfig, string htmlContent, string pattern, string adaptiveFmtsPattern, bool isUrlEncoded, TaskConfig taskConfig, out bool isVevo)
		{
			Match match = Regex.Match(playerResponse, pattern);
			isVevo = false;
			List<VideoLink> links = null;
			if (match.Success)
			{
				string streamMap = match.Groups["url"].Value;
				if (isUrlEncoded)
				{
					streamMap = HttpUtility.UrlDecode(streamMap);
				}
				bool partIsVevo;
				links = this.GetMediaLinksNonLocal(streamMap, ytPlayerConfig, htmlContent, isUrlEncoded, out partIsVevo);
				if (partIsVevo)
				{
					isVevo = true;
				}
				// Adaptive formats are read only after the legacy map gave links.
				if (links != null && !string.IsNullOrEmpty(adaptiveFmtsPattern))
				{
					match = Regex.Match(playerResponse, adaptiveFmtsPattern);
					if (match.Success)
					{
						streamMap = match.Groups["url"].Value;
						if (isUrlEncoded)
						{
							streamMap = HttpUtility.UrlDecode(streamMap);
						}
						List<VideoLink> adaptiveLinks = this.GetMediaLinksNonLocal(streamMap, ytPlayerConfig, htmlContent, isUrlEncoded, out partIsVevo);
						if (partIsVevo)
						{
							isVevo = true;
						}
						if (adaptiveLinks != null)
						{
							links.AddRange(adaptiveLinks);
						}
					}
					// Offline, or when m4a is asked, the DASH manifest adds the itags not already
					// present. Online, only its m4a links are kept.
					if (!ParserBase.Online || (taskConfig != null && taskConfig.Format == "m4a"))
					{
						List<VideoLink> dashLinks = this.GetMediaLinks(playerResponse, this.RetrieveIds(links), false, out partIsVevo);
						if (partIsVevo)
						{
							isVevo = true;
						}
						if (ParserBase.Online)
						{
							YouTubeParser.RemoveNonM4aLinks(dashLinks);
						}
						links.AddRange(dashLinks);
					}
				}
			}
			return links;
		}

		private static void RemoveNonM4aLinks(List<VideoLink> links)
		{
			for (int i = links.Count - 1; i >= 0; i--)
			{
				if (links[i].FormatInfo.Format != "m4a")
				{
					links.RemoveAt(i);
				}
			}
		}

		private string GetPlayerResponseFromInfoPage(string infoPage)
		{
			Match match = Regex.Match(infoPage, "player_response=(?<playerResponse>[^&]*)(&|$)");
			if (match.Success)
			{
				return HttpUtility.UrlDecode(match.Groups["playerResponse"].Value);
			}
			return null;
		}

		private List<VideoLink> GetMediaLinks(string playerResponse, List<int> ignore, bool livestreaming, out bool isVevo)
		{
			isVevo = false;
			List<VideoLink> list = new List<VideoLink>();
			// Three manifest forms are tried: dashmpd, dashManifestUrl, and dashManifestUrl with
			// escaped quotes. Failing those, a player_response found in the text is searched the
			// same way.
			Match match = Regex.Match(playerResponse, "\"dashmpd\"\\s*:\\s*\"(?<link>https?:[^\"]*)\"");
			if (!match.Success)
			{
				match = Regex.Match(playerResponse, "\"dashManifestUrl\"\\s*:\\s*\"(?<link>https?:[^\"]*)\"");
			}
			if (!match.Success)
			{
				match = Regex.Match(playerResponse, "\\\\\"dashManifestUrl\\\\\"\\s*:\\s*\\\\\"(?<link>https?:[^\"]*)\\\\\"");
			}
			if (!match.Success)
			{
				string playerResponseFromInfoPage = this.GetPlayerResponseFromInfoPage(playerResponse);
				if (playerResponseFromInfoPage != null)
				{
					return this.GetMediaLinks(playerResponseFromInfoPage, ignore, livestreaming, out isVevo);
				}
			}
			isVevo = false;
			if (match.Success)
			{
				string dashUrl = match.Groups["link"].Value.Replace("\\/", "/");
				dashUrl = this.ModifyForVevo(dashUrl, playerResponse, out isVevo);
				string dashContent = null;
				try
				{
					dashContent = this.RetrieveURL(dashUrl, 0);
				}
				catch
				{
					// A URL that cannot be fetched is tried once more with "/sig/" changed to
					// "/signature/". If that also fails, the list comes back empty.
					if (dashUrl.Contains("/sig/"))
					{
						dashUrl = dashUrl.Replace("/sig/", "/signature/");
						try
						{
							dashContent = this.RetrieveURL(dashUrl, 0);
						}
						catch
						{
						}
					}
				}
				if (dashContent == null)
				{
					return list;
				}
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.LoadXml(dashContent);
				foreach (object obj in xmlDocument.GetElementsByTagName("Representation"))
				{
					XmlElement xmlElement = obj as XmlElement;
					int itag;
					// Representations with a non-numeric id, or with an itag in ignore, are
					// skipped.
					if (int.TryParse(xmlElement.GetAttribute("id"), out itag) && !ignore.Contains(itag))
					{
						string baseUrl = xmlElement.GetElementsByTagName("BaseURL")[0].InnerText;
						VideoLink item;
						// Online, a link is the BaseURL alone. Offline, it is the Initialization
						// file followed by every SegmentURL, each prefixed with BaseURL.
						if (ParserBase.Online)
						{
							item = new VideoLink(baseUrl, KnownYouTubeFormats.GetFormatInfoForYouTubeItag(itag), itag, null, false, null);
						}
						else
						{
							List<string> segmentUrls = new List<string>();
							if (xmlElement.GetElementsByTagName("Initialization").Count > 0)
							{
								segmentUrls.Add(baseUrl + ((XmlElement)xmlElement.GetElementsByTagName("Initialization")[0]).GetAttribute("sourceURL"));
							}
							XmlNodeList elementsByTagName = xmlElement.GetElementsByTagName("SegmentURL");
							string segmentPath = "";
							foreach (XmlElement xmlElement2 in elementsByTagName)
							{
								segmentPath = xmlElement2.GetAttribute("media");
								segmentUrls.Add(baseUrl + segmentPath);
							}
							item = new VideoLink(segmentUrls, KnownYouTubeFormats.GetFormatInfoForYouTubeItag(itag), itag, null, false, null)
							{
								IsLive = livestreaming
							};
							// Live links are not marked as starting with a metadata file or as
							// binary-merged.
							if (!livestreaming)
							{
								item.IsFirstFileIsMetaDataFile = true;
								item.BinaryMerge = true;
							}
						}
						list.Add(item);
					}
				}
			}
			return list;
		}

		private string DashUrlConvert(string url)
		{
			Match match = Regex.Match(url, "(?<resha>^.*\\/videoplayback)\\/(?<sefa>.*$)");
			if (match.Success)
			{
				string queryUrl = match.Groups["resha"].Value + "?";
				string[] array = match.Groups["sefa"].Value.Split(new string[]
				{
					"/"
				}, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < array.Length; i += 2)
				{
					queryUrl = queryUrl + array[i] + "=" + array[i + 1] + "&";
				}
				queryUrl = queryUrl.Substring(0, queryUrl.Length - 1);
				return queryUrl;
			}
			return url;
		}

		private string ModifyForVevo(string url, string htmlContent, out bool is_vevo)
		{
			Dictionary<string, string> pathParameters = new Dictionary<string, string>();
			string[] parts = url.Split(new string[]
			{
				"/dash/"
			}, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length > 1)
			{
				string[] pathSegments = parts[1].Split(new char[]
				{
					'/'
				});
				// The path after "/dash/" is read as key/value pairs. For example,
				// ".../dash/s/ABC/itag/140" gives s=ABC and itag=140. An odd last segment is
				// ignored, and a repeated key makes Add throw.
				for (int i = 0; i < pathSegments.Length - 1; i += 2)
				{
					pathParameters.Add(pathSegments[i], pathSegments[i + 1]);
				}
			}
			string signature = this.GetSignature(pathParameters, htmlContent, out is_vevo);
			if (signature != "")
			{
				// "/s/ABC/" becomes "/signature/<deciphered>/". When "/s/" closes the path, the
				// result ends in "/signature/<deciphered>/".
				Match match = Regex.Match(url, "(?<resha>^.*\\/)s\\/(?<signature>[^\\/]*)(?<sefa>\\/.*$)");
				if (match.Success)
				{
					return match.Groups["resha"].Value + "signature/" + signature + match.Groups["sefa"].Value;
				}
				int sStart = url.IndexOf("/s/");
				int sEnd = -1;
				if (sStart > -1)
				{
					sEnd = url.IndexOf("/", sStart + 3);
				}
				if (sStart > -1)
				{
					if (sEnd == -1)
					{
						sEnd = url.Length;
					}
					return url.Substring(0, sStart) + "/signature/" + signature + "/" + url.Substring(sEnd);
				}
			}
			return url;
		}

		private List<int> RetrieveIds(List<VideoLink> links)
		{
			List<int> list = new List<int>();
			foreach (VideoLink videoLink in links)
			{
				list.Add(videoLink.Itag);
			}
			return list;
		}

		private List<VideoLink> GetMediaLinksNonLocal(string urlEncodedFmtStreamMap, string htmlContent, string playerResponse, bool isUrlEncoded, out bool isVevo)
		{
			isVevo = false;
			List<VideoLink> list = new List<VideoLink>();
			string[] array = urlEncodedFmtStreamMap.Split(new char[]
			{
				','
			});
			int i = 0;
			while (i < array.Length)
			{
				string streamInfo = array[i];
				VideoLink item;
				bool linkIsVevo;
				int bitrate;
				int streamType;
				try
				{
					item = this.GetVideoLinkFromStreamInfo(streamInfo, htmlContent, playerResponse, isUrlEncoded, out linkIsVevo, out bitrate, out streamType);
				}
				catch (Exception ex)
				{
					item = this.GetVideoLinkFromStreamInfo(streamInfo, htmlContent, playerResponse, isUrlEncoded, out linkIsVevo, out bitrate, out streamType);
					Console.Write(ex.Message);
				}
				bool linkMissing;
				this.FinalizeVideoLinkCreation(list, item, linkIsVevo, ref isVevo, bitrate, streamType, out linkMissing);
				if (!linkMissing)
				{
					i++;
				}
				else
				{
					// One null entry makes the whole map null.
					return null;
				}
			}
			return list;
		}

		private void FinalizeVideoLinkCreation(List<VideoLink> links, VideoLink formatLink, bool linkIsVevo, ref bool isVevo, int bitrate, int streamType, out bool linkMissing)
		{
			linkMissing = false;
			if (linkIsVevo)
			{
				isVevo = true;
			}
			if (formatLink == null)
			{
				linkMissing = true;
				return;
			}
			// A link holding only "" is skipped quietly and is not counted as missing.
			if (formatLink.Url != null && formatLink.Url.Count == 1 && formatLink.Url[0] == "")
			{
				return;
			}
			// Itag 135 with a bitrate below 50000 is dropped, and so is any stream_type 3.
			if ((formatLink.Itag == 135 && bitrate > 0 && bitrate < 50000) || streamType == 3)
			{
				return;
			}
			// Links with no URL, or whose first URL has "dur=0.000", are dropped.
			if (formatLink.Url != null && formatLink.Url.Count > 0 && !formatLink.Url[0].Contains("dur=0.000"))
			{
				links.Add(formatLink);
			}
		}

		private VideoLink GetVideoLinkFromStreamInfo(JObject streamInfo, string ytPlayerConfig, string htmlContent, out bool is_vevo, out int bitrate, out int streamType)
		{
			return this.GetVideoLinkFromStreamInfo(ytPlayerConfig, htmlContent, out is_vevo, out bitrate, out streamType, this.GetProperties(streamInfo));
		}

		private Dictionary<string, string> GetProperties(JObject streamInfo)
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			foreach (KeyValuePair<string, JToken> keyValuePair in streamInfo)
			{
				// cipher and signatureCipher are expanded into their query fields, with the values
				// still percent-encoded. Pairs without exactly one '=' are dropped. A field name
				// that already exists makes Add throw.
				if (!(keyValuePair.Key == "cipher") && !(keyValuePair.Key == "signatureCipher"))
				{
					dictionary.Add(keyValuePair.Key, keyValuePair.Value.ToString());
				}
				else
				{
					foreach (string pair in keyValuePair.Value.ToString().Split(new char[]
					{
						'&'
					}))
					{
						string[] keyValue = pair.Split(new char[]
						{
							'='
						});
						if (keyValue.Length == 2)
						{
							dictionary.Add(keyValue[0], keyValue[1]);
						}
					}
				}
			}
			return dictionary;
		}

		private VideoLink GetVideoLinkFromStreamInfo(string streamInfo, string htmlContent, string playerResponse, bool isUrlEncoded, out bool is_vevo, out int bitrate, out int streamType)
		{
			return this.GetVideoLinkFromStreamInfo(htmlContent, playerResponse, out is_vevo, out bitrate, out streamType, this.GetProperties(streamInfo, isUrlEncoded));
		}

		private VideoLink GetVideoLinkFromStreamInfo(string ytPlayerConfig, string htmlContent, out bool is_vevo, out int bitrate, out int streamType, Dictionary<string, string> StreamInfo)
		{
			streamType = 0;
			int parsedStreamType;
			if (StreamInfo.ContainsKey("stream_type") && int.TryParse(StreamInfo["stream_type"], out parsedStreamType))
			{
				streamType = parsedStreamType;
			}
			bitrate = 0;
			int parsedBitrate;
			if (StreamInfo.ContainsKey("bitrate") && int.TryParse(StreamInfo["bitrate"], out parsedBitrate))
			{
				bitrate = parsedBitrate;
			}
			string signature = this.GetSignature(StreamInfo, htmlContent, out is_vevo);
			string url = "";
			if (StreamInfo.ContainsKey("url"))
			{
				// The URL is unescaped first and HTML-decoded afterwards.
				url = WebUtility.HtmlDecode(Uri.UnescapeDataString(StreamInfo["url"]));
			}
			if (signature != "")
			{
				string signatureParameter = "signature";
				// The signature goes under the parameter name that sp gives, either "sig" or the
				// default "signature".
				if (StreamInfo.ContainsKey("sp") && StreamInfo["sp"] == "sig")
				{
					signatureParameter = "sig";
				}
				url = url + "&" + signatureParameter + "=" + HttpUtility.UrlEncode(signature);
			}
			// Outside TestMode, the n parameter is replaced with its deciphered value.
			if (!ParserBase.TestMode && url != "")
			{
				url = this.ReplaceParameterN(url, htmlContent);
			}
			bool isOriginalAudio = false;
			string langId = null;
			if (StreamInfo.ContainsKey("audioTrack"))
			{
				// audioTrack holds indented JSON text, hence the space after each colon in these
				// searches. langId is the part of the id before the first '-'.
				isOriginalAudio = StreamInfo["audioTrack"].Contains("\"audioIsDefault\": true");
				langId = ParserBase.FindStringBetween(StreamInfo["audioTrack"], "\"id\": \"", "-");
			}
			List<string> urls = new List<string>(new string[]
			{
				url
			});
			if (StreamInfo.ContainsKey("contentLength") && url != "")
			{
				int contentLength = 0;
				if (int.TryParse(StreamInfo["contentLength"], out contentLength))
				{
					// The file is requested in 10 MiB ranges. contentLength must fit in an int, so
					// files of 2 GiB or more stay a single URL.
					urls = this.GetRangeUrls(url, contentLength, 10485760L);
				}
			}
			return new VideoLink(urls, this.GetFormatInfo(StreamInfo), int.Parse(StreamInfo["itag"]), null, isOriginalAudio, langId)
			{
				BinaryMerge = true
			};
		}

		private List<string> GetRangeUrls(string url, long fileSize, long chunkSize)
		{
			List<string> list = new List<string>();
			long rangeStart = 0L;
			while (rangeStart < fileSize)
			{
				// For example, 25,000,000 bytes give 0-10485759, 10485760-20971519 and
				// 20971520-24999999. A size of 0 gives no URLs, and the link is later dropped.
				long rangeEnd = Math.Min(rangeStart + chunkSize - 1L, fileSize - 1L);
				string rangeUrl = string.Format("{0}&range={1}-{2}", url, rangeStart, rangeEnd);
				list.Add(rangeUrl);
				rangeStart += chunkSize;
			}
			return list;
		}

		private string ReplaceParameterN(string url, string htmlContent)
		{
			Uri uri = new Uri(url);
			NameValueCollection nameValueCollection = HttpUtility.ParseQueryString(uri.Query);
			string n = nameValueCollection.Get("n");
			if (n != null)
			{
				// n is deciphered with the player script that the page names.
				string decipheredN = deciphering_functions.decipherN(n, htmlContent, this);
				nameValueCollection.Set("n", decipheredN);
				string query = this.GetQueryString(nameValueCollection);
				UriBuilder uriBuilder = new UriBuilder(uri);
				uriBuilder.Query = query.TrimStart(new char[]
				{
					'?'
				});
				// Port -1 makes UriBuilder leave the port out of the rebuilt URL.
				uriBuilder.Port = -1;
				return uriBuilder.ToString();
			}
			return url;
		}

		private string GetQueryString(NameValueCollection queryParameters)
		{
			StringBuilder stringBuilder = new StringBuilder();
			bool isFirst = true;
			foreach (string name in queryParameters.AllKeys)
			{
				foreach (string value in queryParameters.GetValues(name))
				{
					if (!isFirst)
					{
						stringBuilder.Append("&");
					}
					// Names and values are encoded again on the way out. Key order is kept, and a
					// key with several values is repeated.
					stringBuilder.AppendFormat("{0}={1}", HttpUtility.UrlEncode(name), HttpUtility.UrlEncode(value));
					isFirst = false;
				}
			}
			return stringBuilder.ToString();
		}

		private FormatInfo GetFormatInfo(Dictionary<string, string> StreamInfo)
		{
			int itag = int.Parse(StreamInfo["itag"]);
			// For these itags, the format uses the answer's own width and height in place of the
			// table row.
			if (itag == 397 || itag == 398 || itag == 399)
			{
				return new FormatInfo("mp4", int.Parse(StreamInfo["width"]), int.Parse(StreamInfo["height"]), -1, false, false);
			}
			return KnownYouTubeFormats.GetFormatInfoForYouTubeItag(itag);
		}

		private Dictionary<string, string> GetProperties(string streamInfo, bool isUrlEncoded)
		{
			string[] array;
			if (isUrlEncoded)
			{
				array = streamInfo.Split(new string[]
				{
					"&"
				}, StringSplitOptions.RemoveEmptyEntries);
			}
			else
			{
				array = streamInfo.Split(new string[]
				{
					"\\u0026"
				}, StringSplitOptions.RemoveEmptyEntries);
			}
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			foreach (string pair in array)
			{
				string[] keyValue = pair.Split(new char[]
				{
					'='
				});
				if (keyValue.Length > 1)
				{
					// Only the text between the first and second '=' is kept as the value.
					string value = keyValue[1];
					if (isUrlEncoded)
					{
						value = WebUtility.HtmlDecode(value);
					}
					// A repeated key makes Add throw.
					dictionary.Add(keyValue[0], value);
				}
			}
			return dictionary;
		}

		private string GetSignature(Dictionary<string, string> StreamInfo, string htmlContent, out bool is_vevo)
		{
			is_vevo = false;
			// A ready sig is used as it is. An s value has to be deciphered and marks the link as
			// Vevo.
			if (StreamInfo.ContainsKey("sig"))
			{
				return StreamInfo["sig"];
			}
			if (StreamInfo.ContainsKey("s"))
			{
				is_vevo = true;
				return VevoDecryptionUtils.decryptVevo(HttpUtility.UrlDecode(StreamInfo["s"]), htmlContent, this);
			}
			return "";
		}

		private string GetCaptionTrackFromPlayerResponse(string playerResponse)
		{
			JObject jobject = JsonConvert.DeserializeObject(playerResponse) as JObject;
			if (jobject != null)
			{
				try
				{
					// A missing level in the path throws, and the catch turns that into "". So
					// does an empty captionTracks array.
					JArray jarray = jobject["captions"]["playerCaptionsTracklistRenderer"]["captionTracks"] as JArray;
					if (jarray.Count > 0)
					{
						return jarray.ToString();
					}
				}
				catch
				{
				}
				return "";
			}
			return "";
		}

		internal string RetrievePlayerScript(string url)
		{
			return base.RetrieveURL(url, 0);
		}

		/// <summary>
		/// Static and shared by every instance. The values are "name=value" strings.
		/// </summary>
		public static string extraCookies = "";

		public static string extraCookies2 = "";

		public static string extraCookies3 = "";

		/// <summary>
		/// Shared by every instance and accessed only under callTimesLock.
		/// </summary>
		private static readonly List<DateTime> callTimes = new List<DateTime>();

		private static readonly object callTimesLock = new object();

		private bool isWindowsXP;

		public YouTubeParser.ParseUrlDelegate OnParseUrl;

		public YouTubeParser.BlockUrlDelegate OnBlock;

		private bool blocked;

		public delegate void ParseUrlDelegate(string url, string format);

		public delegate void BlockUrlDelegate(string url, string format, string type);
	}
}
