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
	public class YouTubeParser : ParserBase
	{
		public YouTubeParser(AuthenticatorBase authenticator) : base(authenticator)
		{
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
			if (req.CookieContainer == null)
			{
				string str = "";
				if (YouTubeParser.extraCookies2 != "" && YouTubeParser.extraCookies != "")
				{
					str = ";";
				}
				req.Headers.Add("Cookie", "PREF=hl=en;" + YouTubeParser.extraCookies3 + YouTubeParser.extraCookies2 + str + YouTubeParser.extraCookies);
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
			return base.IsUrlSupported(Url) && (Url.ToLower().Contains("youtube.com/") && Url.ToLower().Contains("watch?") || Url.ToLower().Contains("youtube.com/v/") || Url.ToLower().Contains("y2u.be/") || Url.ToLower().Contains("youtu.be/") || Url.ToLower().Contains("youtube.com/shorts/") || Url.ToLower().Contains("youtube.com/podcast/") || Url.ToLower().Contains("youtube.com/embed/") || Url.ToLower().Contains("veoh.com/watch/yapi-") || Url.ToLower().Contains("i.ytimg.com/"));
		}

		public static bool HasBeenCalledMoreThanXTimesInLast120Seconds(int x)
		{
			object obj = YouTubeParser.callTimesLock;
			lock (obj)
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
			int hour = DateTime.Now.Hour;
			return hour >= 18 || hour < 3;
		}

		public override ParseResult ParseUrl(ParseConfig parseConfig)
		{
			if (this.OnParseUrl != null)
			{
				this.OnParseUrl(parseConfig.Url, parseConfig.Config.Format);
			}
			if (this.blocked)
			{
				return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.Captcha, parseConfig.Url, "", "");
			}
			if (ParserBase.Online && YouTubeParser.IsTimeBetween1800And0300())
			{
				return new VideoParseResult(null, null, this.GetSource(), "", 0, "", "", AuthenticationNeededReason.Captcha, parseConfig.Url, "", "");
			}
			if (!parseConfig.Url.ToLower().Contains("youtube.com/embed/") && !parseConfig.Url.ToLower().Contains("i.ytimg.com"))
			{
				if (parseConfig.Url.ToLower().Contains("youtube.com/shorts/"))
				{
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
			if (response != null && response.StatusCode == (HttpStatusCode)429)
			{
				if (this.OnBlock != null)
				{
					if (string.IsNullOrEmpty(lastUrl))
					{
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
			return htmlContent.Contains("The uploader has not made this video available in your country.") || htmlContent.Contains(", who has blocked it in your country on copyright grounds.") || (htmlContent.Contains("This video is not available.") && htmlContent.Contains("regionsAllowed")) || (htmlContent.Contains("This video is not available in your country.") && htmlContent.Contains("regionsAllowed")) || this.TestAccountLock1(htmlContent);
		}

		private bool TestAccountLock1(string htmlContent)
		{
			string regionData = this.getRegionData(htmlContent);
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

		internal static bool Save3EOK_CK_Cookies(ParseConfig parseConfig, AuthenticatorBase m_Authenticator)
		{
			if (parseConfig.ActualUrl != null && parseConfig.ActualUrl.StartsWith("https://consent.youtube.com"))
			{
				Match match = Regex.Match(parseConfig.PageContent, "&quot;(?<cookie>cb\\.[^&]+\\d+)?&quot");
				if (match.Success)
				{
					string text = "CONSENT=YES+" + match.Groups["cookie"].Value;
					if (m_Authenticator != null)
					{
						YouTubeParser.AddCookieToContainer(m_Authenticator.GetCookieContainer(), text);
						return true;
					}
				}
			}
			return false;
		}

		protected override ParseResult ParserContent(ParseConfig parseConfig)
		{
			bool flag;
			string text;
			List<VideoLink> list = this.GetMediaLinks(parseConfig.PageContent, parseConfig.PageContent, parseConfig.Url, parseConfig.Config, false, out flag, out text);
			int intValue = 0;
			if (list == null || list.Count == 0)
			{
				if (parseConfig.PageContent.Contains("player-age-gate-content\">") || this.HtmlContains(parseConfig.PageContent, "\"text\":\"This video may be inappropriate for some users.\"") || this.HtmlContains(parseConfig.PageContent, "\"reason\":\"Sign in to confirm your age\""))
				{
					string text3 = base.RetrieveURL("https://www.youtube.com/embed/" + YouTubeParser.GetYouTubeId(parseConfig.Url), 0);
					if (ParserBase.TestMode)
					{
						lastPageContent = lastPageContent + "**************" + Environment.NewLine + text3 + Environment.NewLine;
					}
					list = this.GetMediaLinks(text3, text3, parseConfig.Url, parseConfig.Config, true, out flag, out text);
					intValue = this.GetDurationFromInfoPage(text3);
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
				if (YouTubeParser.Save3EOK_CK_Cookies(parseConfig, base.Authenticator))
				{
					ParseConfig parseConfig2 = parseConfig.Clone();
					parseConfig2.Depth--;
					return this.ParseUrl(parseConfig2);
				}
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
				if (this.TestAccountRequired(parseConfig.PageContent))
				{
					this.ApplyAccount(parseConfig, ref flag, ref list);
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
			string text5 = WebUtility.HtmlDecode(this.RetrieveTitle(parseConfig.PageContent));
			if (intValue == 0)
			{
				intValue = this.GetDurationFromInfoPage(parseConfig.PageContent);
			}
			string artist = null;
			artist = this.GetArtist(parseConfig.PageContent, text5);
			VideoParseResult result = new VideoParseResult(this.RetrieveAuthorHomePage(parseConfig.PageContent, parseConfig.Url, artist), list, this.GetSource(), title, intValue, imageUrl, artist, AuthenticationNeededReason.None, parseConfig.Url, this.getRegionData(parseConfig.PageContent), text)
			{
				IsVevo = flag
			};
			if (!result.IsVevo)
			{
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
			string text = ParserBase.FindStringBetween(parseConfig.PageContent, "\"INNERTUBE_API_KEY\":\"", "\"");
			HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.youtube.com/youtubei/v1/verify_age?key=" + text);
			if (base.Authenticator != null && base.Authenticator.AddCookieContainer() && (!GlobalConfiguration.Instance.Limited || !base.Authenticator.IsLimitedInTrial()))
			{
				httpWebRequest.CookieContainer = base.Authenticator.GetCookieContainer();
			}
			this.AddSourceSpecificHeaders(httpWebRequest);
			httpWebRequest.ContentType = "application/json";
			httpWebRequest.Method = "POST";
			httpWebRequest.Headers["origin"] = "https://www.youtube.com";
			Match match = Regex.Match(parseConfig.PageContent, "ytcfg\\.set\\((?<json>\\{.*?\\})\\);");
			if (match.Success)
			{
				object ytcfg = JsonConvert.DeserializeObject(match.Groups["json"].Value);
				string text2 = "{\"context\":" + (ytcfg as JObject)["INNERTUBE_CONTEXT"].ToString() + ",\"nextEndpoint\":{\"urlEndpoint\":{\"url\":\"/watch?v=" + this.GetId(parseConfig.Url) + "\"}},\"setControvercy\":true}";
				string xsrfToken = (ytcfg as JObject)["XSRF_TOKEN"].ToString();
				byte[] bytes = Encoding.UTF8.GetBytes(text2);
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
					httpWebRequest.Abort();
					throw ex;
				}
				Stream responseStream = httpWebResponse.GetResponseStream();
				Encoding encoding = ParserBase.GetEncoding();
				string text3 = new StreamReader(responseStream, encoding).ReadToEnd();
				httpWebResponse.Close();
				object verifyResponse = JsonConvert.DeserializeObject(text3);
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
				text2 = ((verifyResponse as JObject)["actions"][0]["navigateAction"]["endpoint"] as JObject).ToString(Newtonsoft.Json.Formatting.None, new JsonConverter[0]);
				text2 = "command=" + HttpUtility.UrlEncode(text2) + "&session_token=" + HttpUtility.UrlEncode(xsrfToken);
				bytes = Encoding.UTF8.GetBytes(text2);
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
				text3 = new StreamReader(responseStream2, encoding).ReadToEnd();
				httpWebResponse.Close();
				videos = this.GetLinksFromHtmlContent(this.GetPlayerResponse(text3), parseConfig.PageContent, parseConfig.PageContent, out is_vevo);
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
				MatchCollection matchCollection = Regex.Matches(htmlContent, "\\{\"url\":\"(?<image>https?[^\"]*" + videoId + "[^\"]*)\"[^\\}]*\\}");
				string text = null;
				int num = 0;
				foreach (object obj in matchCollection)
				{
					Match match = (Match)obj;
					Match match2 = Regex.Match(match.Value, "\"width\":(?<width>\\d+)[^\\d]");
					Match match3 = Regex.Match(match.Value, "\"height\":(?<height>\\d+)[^\\d]");
					if (match2.Success && match3.Success)
					{
						int num2 = int.Parse(match2.Groups["width"].Value);
						int num3 = int.Parse(match3.Groups["height"].Value);
						if (num2 + num3 > num && num2 + num3 < 1500)
						{
							num = num2 + num3;
							text = Utils.ParseJsonString(match.Groups["image"].Value.Replace("\\/", "/").Replace("\\\\", "\\"));
						}
					}
				}
				if (text != null)
				{
					if (text.IndexOf("&rs=") > -1)
					{
						return text.Substring(0, text.IndexOf("&rs="));
					}
					return text;
				}
				else
				{
					Match match4 = Regex.Match(htmlContent, "<meta\\s*property=\"og:image\"\\s*content=\"(?<image>http[^\"]*)\"");
					if (match4.Success)
					{
						return HttpUtility.HtmlDecode(match4.Groups["image"].Value);
					}
				}
			}
			Match match5 = Regex.Match(htmlContent, "\"thumbnail_url\"\\s*:\\s*\"(?<image>http[^\"]+\\.jpg)\"");
			if (match5.Success)
			{
				return match5.Groups["image"].Value.Replace("\\/", "/");
			}
			return "https://img.youtube.com/vi/" + videoId + "/1.jpg";
		}

		public override string GetSource()
		{
			return "YouTube";
		}

		private string RetrieveAuthorHomePage(string htmlContent, string url, string artist)
		{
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
				string text = null;
				string[] array = htmlContent.Split(new string[]
				{
					"metadata-info-title"
				}, StringSplitOptions.None);
				for (int i = 1; i < array.Length; i++)
				{
					string[] array2 = array[i].Split(new string[]
					{
						"</span>"
					}, StringSplitOptions.None);
					if (array2[0].ToLower().Contains("artist") && array2.Length > 1)
					{
						foreach (string text2 in array2[1].Split(new char[]
						{
							'>'
						}))
						{
							text = text2.Split(new char[]
							{
								'<'
							})[0].Trim();
							if (text != "")
							{
								break;
							}
						}
					}
				}
				if (string.IsNullOrEmpty(text))
				{
					Match match = Regex.Match(htmlContent, "<meta[^>]*name=\"description\"[^>]*content=\"Music video by (?<artist>[^\"]*) performing");
					if (match.Success)
					{
						text = match.Groups["artist"].Value;
					}
					else
					{
						match = Regex.Match(htmlContent, "\"shortDescription\"\\s*:\\s*\"(?<description>[^\"]*)\"");
						if (match.Success)
						{
							string text3 = Utils.ParseJsonString(match.Groups["description"].Value.Replace("\\n", "\n"));
							match = Regex.Match(text3, "(\n|^)Main\\s+Artist:\\s*(?<artist>.+)($|\n)");
							if (match.Success)
							{
								text = match.Groups["artist"].Value;
							}
							if (text == null)
							{
								match = Regex.Match(text3, "(\n|^)Performance:\\s*(?<artist>.+)($|\n)");
								if (match.Success)
								{
									text = match.Groups["artist"].Value;
								}
							}
							if (text == null)
							{
								match = Regex.Match(text3, "(\n|^)Composer:\\s*(?<artist>.+)($|\n)");
								if (match.Success)
								{
									text = match.Groups["artist"].Value;
								}
							}
							if (text == null)
							{
								match = Regex.Match(text3, "(\n|^)" + Regex.Escape(videoTitle) + "\\s*·\\s+(?<artist>.+)($|\n)");
								if (match.Success)
								{
									text = match.Groups["artist"].Value;
								}
							}
						}
						if (text == null)
						{
							match = Regex.Match(htmlContent, "Music video by (?<artist>[^\"]*) performing");
							if (match.Success && videoTitle.ToLower().Contains(Utils.ParseJsonString(match.Groups["artist"].Value).ToLower()))
							{
								text = Utils.ParseJsonString(match.Groups["artist"].Value);
							}
							else
							{
								text = this.RetrieveArtistAlternativeWay(htmlContent);
							}
						}
					}
				}
				if (text == null)
				{
					string[] array3 = videoTitle.Split(new string[]
					{
						" - "
					}, StringSplitOptions.None);
					if (array3.Length == 1)
					{
						array3 = videoTitle.Split(new char[]
						{
							'-'
						});
					}
					if (array3.Length > 1)
					{
						string text4 = array3[0].Trim();
						string text5 = array3[1].Trim();
						if (text == null)
						{
							string text6 = htmlContent.ToLower();
							int num = text6.Split(new string[]
							{
								text4.ToLower()
							}, StringSplitOptions.RemoveEmptyEntries).Length;
							int num2 = text6.Split(new string[]
							{
								text5.ToLower()
							}, StringSplitOptions.RemoveEmptyEntries).Length;
							if (num > num2 + 5)
							{
								text = text4;
							}
							else if (num2 > num + 5)
							{
								text = text5;
							}
						}
					}
				}
				if (text == null)
				{
					return null;
				}
				return WebUtility.HtmlDecode(text);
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
			if (array.Length == 2)
			{
				string text = "<" + array[1];
				string text2 = text.Substring(0, text.IndexOf("</"));
				return HttpUtility.HtmlDecode(text2.Substring(text2.LastIndexOf('>') + 1));
			}
			return null;
		}

		public override long GetBytesPerRequest(long fileSize, long length)
		{
			return long.MaxValue;
		}

		public static string GetYouTubeId(string url)
		{
			if (url.EndsWith("/"))
			{
				url = url.Substring(0, url.Length - 1);
			}
			if (url.Contains("y2u.be/"))
			{
				string[] array = url.Split(new string[]
				{
					"y2u.be/"
				}, StringSplitOptions.RemoveEmptyEntries);
				return array[array.Length - 1].Split(new char[]
				{
					'?'
				})[0];
			}
			if (url.Contains("youtu.be/"))
			{
				string[] array2 = url.Split(new string[]
				{
					"youtu.be/"
				}, StringSplitOptions.RemoveEmptyEntries);
				return array2[array2.Length - 1].Split(new char[]
				{
					'?'
				})[0];
			}
			if (url.Contains("youtube.com/embed/"))
			{
				string[] array3 = url.Split(new string[]
				{
					"youtube.com/embed/"
				}, StringSplitOptions.RemoveEmptyEntries);
				return array3[array3.Length - 1].Split(new char[]
				{
					'/'
				})[0].Split(new char[]
				{
					'?'
				})[0];
			}
			if (url.Contains("youtube.com/shorts/"))
			{
				string[] array4 = url.Split(new string[]
				{
					"youtube.com/shorts/"
				}, StringSplitOptions.RemoveEmptyEntries);
				return array4[array4.Length - 1].Split(new char[]
				{
					'/'
				})[0].Split(new char[]
				{
					'?'
				})[0];
			}
			if (url.Contains("youtube.com/podcast/"))
			{
				string[] array5 = url.Split(new string[]
				{
					"youtube.com/podcast/"
				}, StringSplitOptions.RemoveEmptyEntries);
				return array5[array5.Length - 1].Split(new char[]
				{
					'/'
				})[0].Split(new char[]
				{
					'?'
				})[0];
			}
			if (url.Contains("i.ytimg.com/"))
			{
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
			return ParserBase.FindStringBetween(url, "v=", '&');
		}

		private int GetDurationFromInfoPage(string infoPageContent)
		{
			string text = ParserBase.FindStringBetween(infoPageContent, "\"length_seconds\":", ',');
			if (text == null)
			{
				text = ParserBase.FindStringBetween(infoPageContent, "\"lengthSeconds\":", ',');
			}
			if (text != null)
			{
				text = text.Trim();
				text = text.Replace("\"", "");
				int result;
				try
				{
					result = Utils.ParseInt(text.Split(new char[]
					{
						'}'
					})[0].Replace("\"", ""));
				}
				catch (FormatException)
				{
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
			if (array.Length > 1)
			{
				string text = ParserBase.FindStringBetween(array[1], "title=\"", '"');
				if (text != null)
				{
					return WebUtility.HtmlDecode(text);
				}
			}
			else
			{
				Match match = Regex.Match(htmlContent, "\\\\\"title\\\\\"\\s*:\\s*\\\\\"(?<title>.*?[^\\\\])\\\\\"");
				if (match.Success)
				{
					return Utils.ParseJsonString(Regex.Unescape(match.Groups["title"].Value)).Replace("\\/", "/").Replace("\\\"", "");
				}
				int num = htmlContent.IndexOf("\"subMenuItems\":[");
				if (num > -1)
				{
					int num2 = htmlContent.IndexOf(']', num);
					htmlContent = htmlContent.Substring(0, num) + htmlContent.Substring(num2 + 1);
				}
				match = Regex.Match(htmlContent, "\\{[^\\}]*\"videoId\"[^\\}]*\"title\"\\s*:\\s*\"(?<title>.*?[^\\\\])\"");
				if (match.Success)
				{
					return Utils.ParseJsonString(match.Groups["title"].Value).Replace("\\/", "/").Replace("\\\"", "");
				}
				foreach (object obj in Regex.Matches(htmlContent, "\"title\"\\s*:\\s*\"(?<title>.*?[^\\\\])\""))
				{
					match = (Match)obj;
					if (!(match.Groups["title"].Value == "Download unavailable"))
					{
						return match.Groups["title"].Value;
					}
				}
			}
			return "YouTube TalmeZo";
		}

		private List<VideoLink> GetMediaLinks(string playerResponse, string videoInfo, string htmlContent, TaskConfig taskConfig, bool embedContent, out bool is_vevo, out string captionData)
		{
			captionData = "";
			List<VideoLink> list;
			if (this.isWindowsXP || embedContent)
			{
				list = this.GetLinks(playerResponse, videoInfo, htmlContent, taskConfig, out is_vevo);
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
					List<VideoLink> list2 = new List<VideoLink>();
					if (ConfigurationManager.Instance.LiveVideoMode == LiveVideoMode.Separated)
					{
						list2 = this.GetMediaLinks(playerResponse, new List<int>(), true, out is_vevo);
					}
					if (list2.Count == 0)
					{
						string url_0 = match.Groups["link"].Value.Replace("\\/", "/").Trim(new char[]
						{
							'\\'
						});
						foreach (Match match2 in Regex.Matches(this.RetrieveURL(url_0, 0), "RESOLUTION=\\d+x(?<quality>\\d+)[^\n]*\n(?<link>[^\n]*)\n"))
						{
							MatchCollection matchCollection = Regex.Matches(this.RetrieveURL(match2.Groups["link"].Value, 0), "\n(?<segLink>https://[^\n]*)\n");
							List<string> list3 = new List<string>();
							foreach (object obj2 in matchCollection)
							{
								Match match3 = (Match)obj2;
								list3.Add(match3.Groups["segLink"].Value);
							}
							list2.Add(new VideoLink(match2.Groups["link"].Value, new FormatInfo("mp4", int.Parse(match2.Groups["quality"].Value), 128, false, false)));
						}
					}
					if (list2.Count > 0)
					{
						list = list2;
					}
				}
				else
				{
					list = this.GetMediaLinks(playerResponse, playerResponse, playerResponse, "0026url_encoded_fmt_stream_map=(?<url>[^\\\\]+)\\\\\\\\", "", true, taskConfig, out is_vevo);
				}
			}
			if (list == null || list.Count <= 0 || !list[0].IsLive)
			{
				List<VideoLink> list4 = new List<VideoLink>();
				List<VideoLink> list5 = this.RetrieveVisionOSLinks(playerResponse, htmlContent, taskConfig, ref is_vevo, out captionData);
				if (list5.Count == 0)
				{
					list5 = this.RetrieveAndroidLinks(playerResponse, htmlContent, taskConfig, ref is_vevo, out captionData);
				}
				if (list5.Count == 0)
				{
					list5 = this.RetrieveIOSLinks(playerResponse, htmlContent, taskConfig, ref is_vevo, out captionData);
				}
				List<int> ignore = this.RetrieveIds(list4);
				for (int i = list5.Count - 1; i >= 0; i--)
				{
					if (ignore.Contains(list5[i].Itag))
					{
						list5.RemoveAt(i);
					}
				}
				List<VideoLink> list6 = new List<VideoLink>();
				list6.AddRange(list4);
				list6.AddRange(list5);
				if (list == null)
				{
					list = list6;
				}
				else
				{
					ignore = this.RetrieveIds(list6);
					for (int j = list.Count - 1; j >= 0; j--)
					{
						if (ignore.Contains(list[j].Itag))
						{
							list.RemoveAt(j);
						}
					}
					list.AddRange(list6);
				}
			}
			if (list == null || list.Count == 0)
			{
				list = this.GetLinksFromHtmlContent(this.ExtractPlayerResponseFromHtmlContent(playerResponse), playerResponse, videoInfo, out is_vevo);
			}
			return list;
		}

		private (string VisitorData, string RemoteHost, string EmbeddedPlayerEncryptedContext, string AppInstallData, string DeviceExperimentId) GetVisitorDataFromYoutubeSearch(string videoId)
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
				string text = streamReader.ReadToEnd();
				streamReader.Close();
				httpWebResponse.Close();
				string item = null;
				string item2 = null;
				Match match = Regex.Match(text, "ytcfg\\.set\\(\\{(.+?)\\}\\);", RegexOptions.Singleline);
				if (match.Success)
				{
					string value = match.Groups[1].Value;
					Match match2 = Regex.Match(value, "\"visitorData\"\\s*:\\s*\"([^\"]+)\"");
					if (match2.Success)
					{
						item = match2.Groups[1].Value;
					}
					Match match3 = Regex.Match(value, "\"remoteHost\"\\s*:\\s*\"([^\"]+)\"");
					if (match3.Success)
					{
						item2 = match3.Groups[1].Value;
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
				string text2 = streamReader2.ReadToEnd();
				streamReader2.Close();
				httpWebResponse2.Close();
				Match match4 = Regex.Match(text2, "\"embeddedPlayerEncryptedContext\"\\s*:\\s*\"([^\"]+)\"");
				if (match4.Success)
				{
					embeddedPlayerEncryptedContext = match4.Groups[1].Value;
				}
				Match match5 = Regex.Match(text2, "\"appInstallData\"\\s*:\\s*\"([^\"]+)\"");
				if (match5.Success)
				{
					appInstallData = match5.Groups[1].Value;
				}
				Match match6 = Regex.Match(text2, "\"deviceExperimentId\"\\s*:\\s*\"([^\"]+)\"");
				if (match6.Success)
				{
					deviceExperimentId = match6.Groups[1].Value;
				}
				return (item, item2, embeddedPlayerEncryptedContext, appInstallData, deviceExperimentId);
			}
			catch (Exception)
			{
				return (null, null, null, null, null);
			}
		}

		private List<VideoLink> RetrieveAndroidLinks(string originalContent, string htmlContent, TaskConfig taskConfig, ref bool is_vevo, out string captionData)
		{
			var visitorDataFromYoutubeSearch = this.GetVisitorDataFromYoutubeSearch(this.GetId(htmlContent));
			string source = visitorDataFromYoutubeSearch.VisitorData;
			string text = "{\"context\": {\"client\": {\"clientName\": \"ANDROID_VR\", \"clientVersion\": \"1.65.10\", \"deviceMake\": \"Oculus\", \"deviceModel\": \"Quest 3\", \"androidSdkVersion\": 32, \"userAgent\": \"com.google.android.apps.youtube.vr.oculus/1.65.10 (Linux; U; Android 12L; eureka-user Build/SQ3A.220605.009.A1) gzip\", \"osName\": \"Android\", \"osVersion\": \"12L\", \"hl\": \"en\", \"timeZone\": \"UTC\", \"utcOffsetMinutes\": 0}}, \"videoId\": \"" + this.GetId(htmlContent) + "\", \"playbackContext\": {\"contentPlaybackContext\": {\"html5Preference\": \"HTML5_PREF_WANTS\", \"signatureTimestamp\": " + YouTubeParser.GetSignatureTimestamp(originalContent) + "}}, \"contentCheckOk\": true, \"racyCheckOk\": true}";
			string text2 = "com.google.android.apps.youtube.vr.oculus/1.65.10 (Linux; U; Android 12L; eureka-user Build/SQ3A.220605.009.A1) gzip";
			return this.RetrieveInnerTubeLinks(originalContent, text, taskConfig, source, true, this.GetId(htmlContent), text2, "28", "1.65.10", ref is_vevo, out captionData);
		}

		private List<VideoLink> RetrieveIOSLinks(string originalContent, string htmlContent, TaskConfig taskConfig, ref bool is_vevo, out string captionData)
		{
			var visitorDataFromYoutubeSearch = this.GetVisitorDataFromYoutubeSearch(this.GetId(htmlContent));
			string source = visitorDataFromYoutubeSearch.VisitorData;
			string text = "{\"context\": {\"client\": {\"clientName\": \"IOS\", \"clientVersion\": \"20.10.4\", \"deviceMake\": \"Apple\", \"deviceModel\": \"iPhone16,2\", \"userAgent\": \"com.google.ios.youtube/20.10.4 (iPhone16,2; U; CPU iOS 18_3_2 like Mac OS X;)\", \"osName\": \"iPhone\", \"osVersion\": \"18.3.2.22D82\", \"hl\": \"en\", \"timeZone\": \"UTC\", \"utcOffsetMinutes\": 0}}, \"videoId\": \"" + this.GetId(htmlContent) + "\", \"playbackContext\": {\"contentPlaybackContext\": {\"html5Preference\": \"HTML5_PREF_WANTS\", \"signatureTimestamp\": " + YouTubeParser.GetSignatureTimestamp(originalContent) + "}}, \"contentCheckOk\": true, \"racyCheckOk\": true}";
			string text2 = "com.google.ios.youtube/20.10.4 (iPhone16,2; U; CPU iOS 18_3_2 like Mac OS X;)";
			return this.RetrieveInnerTubeLinks(originalContent, text, taskConfig, source, true, this.GetId(htmlContent), text2, "5", "20.10.4", ref is_vevo, out captionData);
		}

		private List<VideoLink> RetrieveVisionOSLinks(string originalContent, string htmlContent, TaskConfig taskConfig, ref bool is_vevo, out string captionData)
		{
			var visitorDataFromYoutubeSearch = this.GetVisitorDataFromYoutubeSearch(this.GetId(htmlContent));
			string source = visitorDataFromYoutubeSearch.VisitorData;
			string text = "{\"context\": {\"client\": {\"clientName\": \"VISIONOS\", \"clientVersion\": \"1.02\", \"deviceMake\": \"Apple\", \"deviceModel\": \"RealityDevice14,1\", \"userAgent\": \"com.google.ios.youtube/8.12.0 (RealityDevice14,1; U; visionOS 2.4)\", \"osName\": \"visionOS\", \"osVersion\": \"2.4\", \"hl\": \"en\", \"timeZone\": \"UTC\", \"utcOffsetMinutes\": 0}}, \"videoId\": \"" + this.GetId(htmlContent) + "\", \"playbackContext\": {\"contentPlaybackContext\": {\"html5Preference\": \"HTML5_PREF_WANTS\", \"signatureTimestamp\": " + YouTubeParser.GetSignatureTimestamp(originalContent) + "}}, \"contentCheckOk\": true, \"racyCheckOk\": true}";
			string text2 = "Mozilla/5.0 (Macintosh; Intel Mac OS X 15_7_3) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/26.0 Safari/605.1.15";
			return this.RetrieveInnerTubeLinks(originalContent, text, taskConfig, source, true, this.GetId(htmlContent), text2, "101", "1.02", ref is_vevo, out captionData);
		}

		private List<VideoLink> RetrieveWebLinks(string originalContent, string htmlContent, TaskConfig taskConfig, ref bool is_vevo, out string captionData)
		{
			var visitorDataFromYoutubeSearch = this.GetVisitorDataFromYoutubeSearch(this.GetId(htmlContent));
			string source = visitorDataFromYoutubeSearch.VisitorData;
			string text = "{\"context\": {\"client\": {\"clientName\": \"WEB\", \"clientVersion\": \"2.20260114.08.00\", \"userAgent\": \"Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/15.5 Safari/605.1.15,gzip(gfe)\", \"hl\": \"en\", \"timeZone\": \"UTC\", \"utcOffsetMinutes\": 0}}, \"videoId\": \"" + this.GetId(htmlContent) + "\", \"playbackContext\": {\"contentPlaybackContext\": {\"html5Preference\": \"HTML5_PREF_WANTS\", \"signatureTimestamp\": " + YouTubeParser.GetSignatureTimestamp(originalContent) + "}}, \"contentCheckOk\": true, \"racyCheckOk\": true}";
			string text2 = "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_7) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/15.5 Safari/605.1.15,gzip(gfe)";
			return this.RetrieveInnerTubeLinks(originalContent, text, taskConfig, source, true, this.GetId(htmlContent), text2, "1", "2.20260114.08.00", ref is_vevo, out captionData);
		}

		private List<VideoLink> RetrieveInnerTubeLinks(string htmlContent, string requestBody, TaskConfig taskConfig, string visitorId, bool enforceHTML5, string videoId, string userAgent, string clientNameNumber, string clientVersion, ref bool isVevo, out string captionData)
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
						string str = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\YouTubeTalmeZo\\DebugLog.txt";
						File.AppendAllText(str, "X-Goog-Visitor-Id:" + Environment.NewLine);
						File.AppendAllText(str, "visitorId:" + visitorId + Environment.NewLine);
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
				HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
				httpWebRequest.CookieContainer = base.Authenticator.GetCookieContainer();
				using Stream responseStream = httpWebResponse.GetResponseStream();
				Encoding encoding = ParserBase.GetEncoding();
				string text = new StreamReader(responseStream, encoding).ReadToEnd();
				httpWebResponse.Close();
				if (base.m_WriteDebugLog)
				{
					string str2 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\YouTubeTalmeZo\\DebugLog.txt";
					File.AppendAllText(str2, "ANDROID LINK:" + Environment.NewLine);
					File.AppendAllText(str2, "Content:" + text + Environment.NewLine);
				}
				captionData = this.GetCaptionTrackFromPlayerResponse(text);
				return this.GetMediaLinksNonLocal(htmlContent, htmlContent, taskConfig, ref isVevo, text, enforceHTML5);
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
			Match match = Regex.Match(htmlContent, "ytplayer\\.config\\s*=\\s*(?<json>\\{.*?\\});ytplayer");
			if (match.Success)
			{
				JObject jobject = JsonConvert.DeserializeObject(match.Groups["json"].Value) as JObject;
				return jobject["args"]["player_response"].ToString();
			}
			match = Regex.Match(htmlContent, "ytInitialPlayerResponse\\s*=\\s*(?<json>\\{.*?\\}\\});\\s*var");
			if (match.Success)
			{
				return match.Groups["json"].Value;
			}
			return null;
		}

		private string GetPlayerResponse(string webResponse)
		{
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

		private List<VideoLink> GetLinksFromHtmlContent(string ytPlayerConfig, string htmlContent, string playerResponse, out bool is_vevo)
		{
			is_vevo = false;
			if (ytPlayerConfig != null)
			{
				List<VideoLink> list = this.GetMediaLinksNonLocal(htmlContent, playerResponse, null, ref is_vevo, ytPlayerConfig, false);
				if (!ParserBase.Online)
				{
					bool ignoreVevoState = true;
					List<VideoLink> mediaLinksNonLocal = this.GetMediaLinks(htmlContent, new List<int>(), false, out ignoreVevoState);
					if (ignoreVevoState)
					{
						is_vevo = true;
					}
					List<int> ig = this.RetrieveIds(mediaLinksNonLocal);
					list = (from video in list
					where !ig.Contains(video.Itag)
					select video).ToList<VideoLink>();
					list.AddRange(mediaLinksNonLocal);
				}
				return list;
			}
			return null;
		}

		private List<VideoLink> GetMediaLinksNonLocal(string ytPlayerConfig, string htmlContent, TaskConfig taskConfig, ref bool enforceHTML5, string playerResponse, bool replaceParameterN = true)
		{
			JObject jobject = JsonConvert.DeserializeObject(playerResponse) as JObject;
			List<VideoLink> list = new List<VideoLink>();
			if (jobject != null && jobject["streamingData"] != null)
			{
				if (replaceParameterN && jobject["streamingData"]["adaptiveFormats"] != null)
				{
					JArray streamInfoArray = jobject["streamingData"]["adaptiveFormats"] as JArray;
					list.AddRange(this.CreateVideoLinks(streamInfoArray, ytPlayerConfig, htmlContent, ref enforceHTML5));
				}
				if (jobject["streamingData"]["hlsManifestUrl"] != null)
				{
					string input = this.RetrieveURL(jobject["streamingData"]["hlsManifestUrl"].ToString(), 0);
					Regex regex = new Regex("https?:\\/\\/[^\\s\\\"]+\\.m3u8?", RegexOptions.Compiled);
					foreach (string text in (from Match m in regex.Matches(input)
					select m.Value).ToList<string>())
					{
						Regex regex2 = new Regex("/itag/(\\d+)/", RegexOptions.Compiled);
						Match match = regex2.Match(text);
						if (match.Success)
						{
							int num = int.Parse(match.Groups[1].Value);
							if (KnownYouTubeFormats.GetFormatInfoForYouTubeItag(num) != null)
							{
								string text2 = this.RetrieveURL(text, 0);
								Regex regex3 = new Regex("https?:\\/\\/[^\\s\"]+", RegexOptions.Compiled);
								List<string> item = (from Match m in regex3.Matches(text2)
								select m.Value).ToList<string>();
								VideoLink item2 = new VideoLink(item, KnownYouTubeFormats.GetFormatInfoForYouTubeItag(num), num, null, false, null);
								list.Add(item2);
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

		private List<VideoLink> CreateVideoLinks(JArray streamInfoArray, string ytPlayerConfig, string htmlContent, ref bool enforceHTML5)
		{
			List<VideoLink> list = new List<VideoLink>();
			foreach (JToken token in streamInfoArray)
			{
				JObject jobject = (JObject)token;
				bool live2;
				int lastProcessedUrlBytesPerRequest;
				int lastProcessedUrlItag;
				VideoLink videoLinkFromStreamInfo = this.GetVideoLinkFromStreamInfo(jobject, ytPlayerConfig, htmlContent, out live2, out lastProcessedUrlBytesPerRequest, out lastProcessedUrlItag);
				bool breakWhile;
				this.FinalizeVideoLinkCreation(list, videoLinkFromStreamInfo, live2, ref enforceHTML5, lastProcessedUrlBytesPerRequest, lastProcessedUrlItag, out breakWhile);
				if (breakWhile)
				{
					return null;
				}
			}
			return list;
		}

		private List<VideoLink> GetLinks(string ytPlayerConfig, string playerResponse, string htmlContent, TaskConfig taskConfig, out bool is_vevo)
		{
			is_vevo = false;
			string s = "&sts=" + YouTubeParser.GetSignatureTimestamp(ytPlayerConfig);
			List<VideoLink> list = null;
			string text = "https";
			string yid = YouTubeParser.GetYouTubeId(htmlContent);
			try
			{
				string text2 = this.RetrieveURL(string.Concat(new string[]
				{
					text,
					"://www.youtube.com/get_video_info?video_id=",
					yid,
					s,
					"&disable_polymer=true&eurl=https%3A%2F%2Fyoutube.googleapis.com%2Fv%2F",
					yid
				}), 0);
				list = this.GetMediaLinks(text2, playerResponse, ytPlayerConfig, "(&|^)url_encoded_fmt_stream_map=(?<url>[^&]+)(&|$)", "(&|^)adaptive_fmts=(?<url>[^&]+)(&|$)", true, taskConfig, out is_vevo);
				if (list == null || list.Count == 0)
				{
					string playerResponseFromInfoPage = this.GetPlayerResponseFromInfoPage(text2);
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
			string text = Regex.Match(htmlContent, "\"STS\"\\s*:\\s*(?<sts>\\d+)[^\\d]").Success ? Regex.Match(htmlContent, "\"STS\"\\s*:\\s*(?<sts>\\d+)[^\\d]").Groups["sts"].Value : "";
			return text;
		}

		private List<VideoLink> GetLinksNonLocal(string ytPlayerConfig, string htmlContent, TaskConfig taskConfig, out bool enforceHTML5)
		{
			return this.GetMediaLinks(ytPlayerConfig, ytPlayerConfig, ytPlayerConfig, "\"url_encoded_fmt_stream_map\"\\s*:\\s*\"(?<url>[^\"]+)\"", "\"adaptive_fmts\"\\s*:\\s*\"(?<url>[^\"]+)\"", false, taskConfig, out enforceHTML5);
		}

		private List<VideoLink> GetMediaLinks(string playerResponse, string ytPlayerConfig, string htmlContent, string pattern, string pattern2, bool replaceParameterN, TaskConfig taskConfig, out bool enforceHTML5)
		{
			Match match = Regex.Match(playerResponse, pattern);
			enforceHTML5 = false;
			List<VideoLink> list2 = null;
			if (match.Success)
			{
				string text = match.Groups["url"].Value;
				if (replaceParameterN)
				{
					text = HttpUtility.UrlDecode(text);
				}
				bool flag;
				list2 = this.GetMediaLinksNonLocal(text, ytPlayerConfig, htmlContent, replaceParameterN, out flag);
				if (flag)
				{
					enforceHTML5 = true;
				}
				if (list2 != null && !string.IsNullOrEmpty(pattern2))
				{
					match = Regex.Match(playerResponse, pattern2);
					if (match.Success)
					{
						text = match.Groups["url"].Value;
						if (replaceParameterN)
						{
							text = HttpUtility.UrlDecode(text);
						}
						List<VideoLink> mediaLinksNonLocal = this.GetMediaLinksNonLocal(text, ytPlayerConfig, htmlContent, replaceParameterN, out flag);
						if (flag)
						{
							enforceHTML5 = true;
						}
						if (mediaLinksNonLocal != null)
						{
							list2.AddRange(mediaLinksNonLocal);
						}
					}
					if (!ParserBase.Online || (taskConfig != null && taskConfig.Format == "m4a"))
					{
						List<VideoLink> mediaLinks = this.GetMediaLinks(playerResponse, this.RetrieveIds(list2), false, out flag);
						if (flag)
						{
							enforceHTML5 = true;
						}
						if (ParserBase.Online)
						{
							YouTubeParser.RemoveNonM4aLinks(mediaLinks);
						}
						list2.AddRange(mediaLinks);
					}
				}
			}
			return list2;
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

		private List<VideoLink> GetMediaLinks(string playerResponse, List<int> ignore, bool livestreaming, out bool enforceHTML5)
		{
			enforceHTML5 = false;
			List<VideoLink> list = new List<VideoLink>();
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
					return this.GetMediaLinks(playerResponseFromInfoPage, ignore, livestreaming, out enforceHTML5);
				}
			}
			enforceHTML5 = false;
			if (match.Success)
			{
				string text = match.Groups["link"].Value.Replace("\\/", "/");
				text = this.ModifyForVevo(text, playerResponse, out enforceHTML5);
				string dashContent = null;
				try
				{
					dashContent = this.RetrieveURL(text, 0);
				}
				catch
				{
					if (text.Contains("/sig/"))
					{
						text = text.Replace("/sig/", "/signature/");
						try
						{
							dashContent = this.RetrieveURL(text, 0);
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
					int num;
					if (int.TryParse(xmlElement.GetAttribute("id"), out num) && !ignore.Contains(num))
					{
						string attribute = xmlElement.GetElementsByTagName("BaseURL")[0].InnerText;
						VideoLink item;
						if (ParserBase.Online)
						{
							item = new VideoLink(attribute, KnownYouTubeFormats.GetFormatInfoForYouTubeItag(num), num, null, false, null);
						}
						else
						{
							List<string> list2 = new List<string>();
							if (xmlElement.GetElementsByTagName("Initialization").Count > 0)
							{
								list2.Add(attribute + ((XmlElement)xmlElement.GetElementsByTagName("Initialization")[0]).GetAttribute("sourceURL"));
							}
							XmlNodeList elementsByTagName = xmlElement.GetElementsByTagName("SegmentURL");
							string str = "";
							foreach (object obj2 in elementsByTagName)
							{
								XmlElement xmlElement2 = (XmlElement)obj2;
								str = xmlElement2.GetAttribute("media");
								list2.Add(attribute + str);
							}
							item = new VideoLink(list2, KnownYouTubeFormats.GetFormatInfoForYouTubeItag(num), num, null, false, null)
							{
								IsLive = livestreaming
							};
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

		private string DashUrlConvert(string _url)
		{
			Match match = Regex.Match(_url, "(?<resha>^.*\\/videoplayback)\\/(?<sefa>.*$)");
			if (match.Success)
			{
				string text = match.Groups["resha"].Value + "?";
				string[] array = match.Groups["sefa"].Value.Split(new string[]
				{
					"/"
				}, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < array.Length; i += 2)
				{
					text = text + array[i] + "=" + array[i + 1] + "&";
				}
				text = text.Substring(0, text.Length - 1);
				return text;
			}
			return _url;
		}

		private string ModifyForVevo(string url, string htmlContent, out bool is_vevo)
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			string[] array = url.Split(new string[]
			{
				"/dash/"
			}, StringSplitOptions.RemoveEmptyEntries);
			if (array.Length > 1)
			{
				string[] array2 = array[1].Split(new char[]
				{
					'/'
				});
				for (int i = 0; i < array2.Length - 1; i += 2)
				{
					dictionary.Add(array2[i], array2[i + 1]);
				}
			}
			string text = this.GetSignature(dictionary, htmlContent, out is_vevo);
			if (text != "")
			{
				Match match = Regex.Match(url, "(?<resha>^.*\\/)s\\/(?<signature>[^\\/]*)(?<sefa>\\/.*$)");
				if (match.Success)
				{
					return match.Groups["resha"].Value + "signature/" + text + match.Groups["sefa"].Value;
				}
				int num = url.IndexOf("/s/");
				int num2 = -1;
				if (num > -1)
				{
					num2 = url.IndexOf("/", num + 3);
				}
				if (num > -1)
				{
					if (num2 == -1)
					{
						num2 = url.Length;
					}
					return url.Substring(0, num) + "/signature/" + text + "/" + url.Substring(num2);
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

		private List<VideoLink> GetMediaLinksNonLocal(string urlEncodedFmtStreamMap, string htmlContent, string playerResponse, bool replaceParameterN, out bool enforceHTML5)
		{
			enforceHTML5 = false;
			List<VideoLink> list = new List<VideoLink>();
			string[] array = urlEncodedFmtStreamMap.Split(new char[]
			{
				','
			});
			int i = 0;
			while (i < array.Length)
			{
				string text = array[i];
				VideoLink item;
				bool flag;
				int lastProcessedUrlBytesPerRequest;
				int lastProcessedUrlItag;
				try
				{
					item = this.GetVideoLinkFromStreamInfo(text, htmlContent, playerResponse, replaceParameterN, out flag, out lastProcessedUrlBytesPerRequest, out lastProcessedUrlItag);
				}
				catch (Exception ex)
				{
					item = this.GetVideoLinkFromStreamInfo(text, htmlContent, playerResponse, replaceParameterN, out flag, out lastProcessedUrlBytesPerRequest, out lastProcessedUrlItag);
					Console.Write(ex.Message);
				}
				bool breakWhile;
				this.FinalizeVideoLinkCreation(list, item, flag, ref enforceHTML5, lastProcessedUrlBytesPerRequest, lastProcessedUrlItag, out breakWhile);
				if (!breakWhile)
				{
					i++;
				}
				else
				{
					return null;
				}
			}
			return list;
		}

		private void FinalizeVideoLinkCreation(List<VideoLink> retVal, VideoLink formatLink, bool isVevo, ref bool enforceHTML5, int lastProcessedUrlBytesPerRequest, int lastProcessedUrlItag, out bool breakWhile)
		{
			breakWhile = false;
			if (isVevo)
			{
				enforceHTML5 = true;
			}
			if (formatLink == null)
			{
				breakWhile = true;
				return;
			}
			if (formatLink.Url != null && formatLink.Url.Count == 1 && formatLink.Url[0] == "")
			{
				return;
			}
			if ((formatLink.Itag == 135 && lastProcessedUrlBytesPerRequest > 0 && lastProcessedUrlBytesPerRequest < 50000) || lastProcessedUrlItag == 3)
			{
				return;
			}
			if (formatLink.Url != null && formatLink.Url.Count > 0 && !formatLink.Url[0].Contains("dur=0.000"))
			{
				retVal.Add(formatLink);
			}
		}

		private VideoLink GetVideoLinkFromStreamInfo(JObject streamInfo, string ytPlayerConfig, string htmlContent, out bool is_vevo, out int lastProcessedUrlBytesPerRequest, out int lastProcessedUrlItag)
		{
			Dictionary<string, string> property = this.GetProperties(streamInfo);
			return this.GetVideoLinkFromStreamInfo(ytPlayerConfig, htmlContent, out is_vevo, out lastProcessedUrlBytesPerRequest, out lastProcessedUrlItag, property);
		}

		private Dictionary<string, string> GetProperties(JObject streamInfo)
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			foreach (KeyValuePair<string, JToken> keyValuePair in streamInfo)
			{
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
						string[] array = pair.Split(new char[]
						{
							'='
						});
						if (array.Length == 2)
						{
							dictionary.Add(array[0], array[1]);
						}
					}
				}
			}
			return dictionary;
		}

		private VideoLink GetVideoLinkFromStreamInfo(string streamInfo, string htmlContent, string playerResponse, bool enforceMulti2, out bool is_vevo, out int lastProcessedUrlBytesPerRequest, out int lastProcessedUrlItag)
		{
			Dictionary<string, string> property = this.GetProperties(streamInfo, enforceMulti2);
			return this.GetVideoLinkFromStreamInfo(htmlContent, playerResponse, out is_vevo, out lastProcessedUrlBytesPerRequest, out lastProcessedUrlItag, property);
		}

		private VideoLink GetVideoLinkFromStreamInfo(string ytPlayerConfig, string htmlContent, out bool is_vevo, out int lastProcessedUrlBytesPerRequest, out int lastProcessedUrlItag, Dictionary<string, string> StreamInfo)
		{
			lastProcessedUrlItag = 0;
			int streamType;
			if (StreamInfo.ContainsKey("stream_type") && int.TryParse(StreamInfo["stream_type"], out streamType))
			{
				lastProcessedUrlItag = streamType;
			}
			lastProcessedUrlBytesPerRequest = 0;
			int bitrate;
			if (StreamInfo.ContainsKey("bitrate") && int.TryParse(StreamInfo["bitrate"], out bitrate))
			{
				lastProcessedUrlBytesPerRequest = bitrate;
			}
			string signature = this.GetSignature(StreamInfo, htmlContent, out is_vevo);
			string text = "";
			if (StreamInfo.ContainsKey("url"))
			{
				text = WebUtility.HtmlDecode(Uri.UnescapeDataString(StreamInfo["url"]));
			}
			if (signature != "")
			{
				string text2 = "signature";
				if (StreamInfo.ContainsKey("sp") && StreamInfo["sp"] == "sig")
				{
					text2 = "sig";
				}
				text = text + "&" + text2 + "=" + HttpUtility.UrlEncode(signature);
			}
			if (!ParserBase.TestMode && text != "")
			{
				text = this.ReplaceParameterN(text, htmlContent);
			}
			bool is_default = false;
			string track = null;
			if (StreamInfo.ContainsKey("audioTrack"))
			{
				is_default = StreamInfo["audioTrack"].Contains("\"audioIsDefault\": true");
				track = ParserBase.FindStringBetween(StreamInfo["audioTrack"], "\"id\": \"", "-");
			}
			List<string> list = new List<string>(new string[]
			{
				text
			});
			if (StreamInfo.ContainsKey("contentLength") && text != "")
			{
				int contentLength = 0;
				if (int.TryParse(StreamInfo["contentLength"], out contentLength))
				{
					list = this.GetMultiValue(text, (long)contentLength, 10485760L);
				}
			}
			return new VideoLink(list, this.GetFormatInfo(StreamInfo), int.Parse(StreamInfo["itag"]), null, is_default, track)
			{
				BinaryMerge = true
			};
		}

		private List<string> GetMultiValue(string url, long fileSize, long multi2Size)
		{
			List<string> list = new List<string>();
			long num = 0L;
			while (num < fileSize)
			{
				long num2 = Math.Min(num + multi2Size - 1L, fileSize - 1L);
				string item = string.Format("{0}&range={1}-{2}", url, num, num2);
				list.Add(item);
				num += multi2Size;
			}
			return list;
		}

		private string ReplaceParameterN(string url, string sourceUrl)
		{
			Uri uri = new Uri(url);
			NameValueCollection nameValueCollection = HttpUtility.ParseQueryString(uri.Query);
			string text = nameValueCollection.Get("n");
			if (text != null)
			{
				string value = deciphering_functions.decipherN(text, sourceUrl, this);
				nameValueCollection.Set("n", value);
				string text2 = this.GetQueryString(nameValueCollection);
				UriBuilder uriBuilder = new UriBuilder(uri);
				uriBuilder.Query = text2.TrimStart(new char[]
				{
					'?'
				});
				uriBuilder.Port = -1;
				return uriBuilder.ToString();
			}
			return url;
		}

		private string GetQueryString(NameValueCollection queryParameters)
		{
			StringBuilder stringBuilder = new StringBuilder();
			bool flag = true;
			foreach (string name in queryParameters.AllKeys)
			{
				foreach (string value in queryParameters.GetValues(name))
				{
					if (!flag)
					{
						stringBuilder.Append("&");
					}
					stringBuilder.AppendFormat("{0}={1}", HttpUtility.UrlEncode(name), HttpUtility.UrlEncode(value));
					flag = false;
				}
			}
			return stringBuilder.ToString();
		}

		private FormatInfo GetFormatInfo(Dictionary<string, string> StreamInfo)
		{
			int itag = int.Parse(StreamInfo["itag"]);
			if (itag == 397 || itag == 398 || itag == 399)
			{
				return new FormatInfo("mp4", int.Parse(StreamInfo["width"]), int.Parse(StreamInfo["height"]), -1, false, false);
			}
			return KnownYouTubeFormats.GetFormatInfoForYouTubeItag(itag);
		}

		private Dictionary<string, string> GetProperties(string streamInfo, bool enforceMulti2)
		{
			string[] array;
			if (enforceMulti2)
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
			foreach (string text in array)
			{
				string[] array2 = text.Split(new char[]
				{
					'='
				});
				if (array2.Length > 1)
				{
					string text2 = array2[1];
					if (enforceMulti2)
					{
						text2 = WebUtility.HtmlDecode(text2);
					}
					dictionary.Add(array2[0], text2);
				}
			}
			return dictionary;
		}

		private string GetSignature(Dictionary<string, string> StreamInfo, string htmlContent, out bool is_vevo)
		{
			is_vevo = false;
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

		public static string extraCookies = "";

		public static string extraCookies2 = "";

		public static string extraCookies3 = "";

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
