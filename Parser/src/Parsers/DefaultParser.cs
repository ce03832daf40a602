/*
 * Fallback parser that downloads an arbitrary web page and builds a playlist from the videos it
 * finds in the HTML. ParseUrl fetches the page, and if a redirect lands on a URL that another
 * parser handles, it returns a one-entry playlist pointing there; otherwise it stores the HTML and
 * hands it to ParserContent. ParserContent collects entries from iframe/embed sources, meta
 * refreshes, zapkolik embeds, HTML5 video tags, JSON-like videoId and vimeourl blocks,
 * data-video-source attributes and one site's consent page. Only when all of these come up empty
 * does it fall back to anchor links and bare media URLs. Each discovered URL is classified through
 * the shared ParserManager and parsed by the matching parser, and when not Online, requests carry
 * cookies from a per-host authenticator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Configuration;
using AuthenticationManager;
using Parser.Parsers.Base;


namespace Parser.Parsers
{
	public class DefaultParser : ParserBase
	{
		/// <summary>
		/// Used for every parser lookup in ParseUrl and ParserContent; it is null when the object
		/// is built with the authenticator-only constructor.
		/// </summary>
		private ParserManager m_ParentParserManager;
		private ZapkolikParser m_ZapkolikParser;
		/// <summary>
		/// Host of the last login, so AddSourceSpecificHeaders logs in again only when the request
		/// host changes.
		/// </summary>
		private string m_LastAuthenticationHost;

		public DefaultParser (AuthenticatorBase authenticator) : base(authenticator)
		{
		}

		/// <summary>
		/// Passes a null authenticator, so AddSourceSpecificHeaders creates one lazily from the
		/// first request host when not Online.
		/// </summary>
		public DefaultParser(ParserManager parserManager, ZapkolikParser zapkolikParser) : this(null)
		{
			m_ParentParserManager = parserManager;
			m_ZapkolikParser = zapkolikParser;
		}

		public override string GetId(string Url)
		{
			// The same URL always yields the same id, because the id is "dummy" followed by the
			// MD5 of the URL.
			return "dummy" + GlobalConfiguration.MD5(Url);
		}

		public override ParserId GetParserId()
		{
			return ParserId.DefaultParser;
		}

		public override bool IsUrlSupported(string Url)
		{
			// Requires a host part containing a dot followed by at least two non-slash characters,
			// with the scheme optional: "example.com/page" matches, "localhost/page" does not.
			return base.IsUrlSupported(Url) && Regex.Match(Url, @"^(https?://)?[^/\s]+\.[^/\s][^/\s]+(/.*)?$").Success;
		}

		public override bool IsTitleSupported (string title)
		{
			return false;
		}

		public override string FixTitle (string title)
		{
			return title;
		}

		public override bool IsPlaylist(string Url)
		{
			// Every URL counts as a playlist because ParserContent returns PlaylistParserResult
			// entries.
			return true;
		}

		public override bool AllowClipboardAutoDetect ()
		{
			return false;
		}

		public PlaylistParserResult CreateDummyPlaylist(string playlistUrl, string url)
		{
			string domain = url.Split(new string[] { "//" }, StringSplitOptions.None).Last().Split(new string[] { "www." }, StringSplitOptions.None).Last().Split(new string[] { "." }, StringSplitOptions.None)[0];

			return new PlaylistParserResult(new List<PlaylistVideo> { new PlaylistVideo(domain, url, "", "", "") }, domain, GetSource(), "", AuthenticationNeededReason.None, playlistUrl, false, "", false); 
		}

		public override ParseResult ParseUrl(ParseConfig parseConfig)
		{
			try
			{
				// Stops nested parsing beyond depth 7 when Online, writing the URL to a new file
				// under Log/ named after the current tick count.
				if (parseConfig.Depth > 7 && Online)
				{
					File.AppendAllText("Log/Loooop" + DateTime.Now.Ticks.ToString(), parseConfig.Url);
					return EmptyParseResult();
				}
				if (parseConfig.Url.Contains("facebook.com") && Online)
				{
					return EmptyParseResult();
				}
				// Fetching starts here, so a Facebook URL or an over-deep URL never triggers a
				// request.
				HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(parseConfig.Url);
				AddSourceSpecificHeaders(webRequest);
				webRequest.Timeout = 15000;

				// Get the response.
				HttpWebResponse webResponse = null;
				try
				{
					webResponse = (HttpWebResponse)webRequest.GetResponse();
				}
				catch (Exception ex)
				{
					// The request is aborted before rethrowing; the outer catch then turns the
					// failure into an empty result.
					webRequest.Abort();
					throw ex;
				}

				// Get the stream containing content returned by the server.
				using System.IO.Stream dataStream = webResponse.GetResponseStream();

				// Open the stream using a StreamReader for easy access.
				System.Text.Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
				// The body is always decoded as UTF-8, whatever charset the server declares.
				System.IO.StreamReader reader = new System.IO.StreamReader(dataStream, encode);
				string responseFromServer = reader.ReadToEnd();

				// Cleanup the streams and the response.
				Uri responseUri = webResponse.ResponseUri;
				// The final URL is read before closing the response, because it reflects any
				// redirects that were followed.
				webResponse.Close();

				// If a redirect led to a URL that a specific parser claims, a one-entry playlist
				// hands that URL over; a redirect that still maps to DefaultParser is parsed under
				// the original URL.
				if (responseUri != null && responseUri.ToString() != parseConfig.Url)
				{
					string newPageUrl = responseUri.ToString();

					ParserBase newParser = m_ParentParserManager.GetParserForUrl(newPageUrl, null, false);

					if (!(newParser is DefaultParser))
					{
						return CreateDummyPlaylist(parseConfig.Url, newPageUrl);
					}
				}

				// The fetched HTML travels in the config, so ParserContent never downloads the
				// page itself.
				parseConfig.PageContent = responseFromServer;
				return ParserContent(parseConfig);
			}
			catch
			{
				// Any failure, including a null ParserManager or a network error, yields the empty
				// playlist instead of an exception.
				return EmptyParseResult();
			}
		}

		protected override void AddSourceSpecificHeaders(HttpWebRequest req)
		{
			base.AddSourceSpecificHeaders(req);
			req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
			req.UserAgent = AuthenticationManager.AuthenticatorBase.GetDefaultUserAgent();
			req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
			req.KeepAlive = true;

			// For tumblr when Online, this sets a fixed browser user agent and a preset cookie,
			// then returns early, skipping the authenticator cookies.
			if (Online && req.RequestUri.ToString().Contains("tumblr.com"))
			{
				req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64; rv:68.0) Gecko/20100101 Firefox/68.0";
				req.CookieContainer = new CookieContainer();
				req.CookieContainer.Add(new Cookie("pfg", "3c64aad2737d7dc1dc313b519053a661b9b607af64c6fc565d481dc204f09dfe%23%7B%22eu_resident%22%3A1%2C%22gdpr_is_acceptable_age%22%3A1%2C%22gdpr_consent_core%22%3A1%2C%22gdpr_consent_first_party_ads%22%3A1%2C%22gdpr_consent_third_party_ads%22%3A1%2C%22gdpr_consent_search_history%22%3A1%2C%22exp%22%3A1594389009%2C%22vc%22%3A%22%22%7D%232663893620", "/", ".tumblr.com"));
				return;
			}

			
			// The loop body runs at most once because of the trailing break, so it acts as an if
			// on !Online.
			while (!Online)
			{
				if (m_Authenticator == null)
				{
					// Created from the first host only; later hosts reuse the same authenticator
					// but trigger a new Login.
					m_Authenticator = new GoogleChromeAuthenticator(req.RequestUri.Host);
				}
				if (m_LastAuthenticationHost != req.RequestUri.Host)
				{
					m_LastAuthenticationHost = req.RequestUri.Host;
					m_Authenticator.Login("Default Parser", "Default Parser", null, null, null);
				}

				// Replaces any existing container, so each request carries exactly the
				// authenticator's cookies.
				req.CookieContainer = m_Authenticator.GetCookieContainer();

				break;
			}
		}

		private bool IsFacebookOrGoogle (string url)
		{
			// Matches only the bare Facebook and Google home pages, with or without a trailing
			// slash.
			return url.EndsWith("://www.facebook.com/") || url.EndsWith("://www.facebook.com") || url.EndsWith("://www.google.com/") || url.EndsWith("://www.google.com");
		}

		protected override ParseResult ParserContent(ParseConfig parseConfig)
		{
			if (IsFacebookOrGoogle(parseConfig.Url))
			{
				return EmptyParseResult();
			}
			// Depth 1 lets ParserContent follow unrecognized iframes exactly one level deep.
			return ParserContent(parseConfig, 1);
		}

		private ParseResult ParserContent(ParseConfig parseConfig, int depth)
		{
			string source = GetSource();

			List<PlaylistVideo> playlistVideos = new List<PlaylistVideo>();

			// Captures absolute or protocol-relative src values of iframe and embed tags whose
			// name is followed by a space.
			MatchCollection iframes = Regex.Matches(parseConfig.PageContent, "<(iframe|embed) [^>]*src=[\"'](?<link>(https?:)?\\/\\/[^\"']*)[\"'][^>]*>");

			// At most four unrecognized iframe pages are fetched per page, which bounds the extra
			// requests.
			int maxOtherParsers = 4;

			foreach (Match m in iframes)
			{
				try
				{
					string pageUrl = WebUtility.HtmlDecode(m.Groups["link"].Value);
					if (pageUrl.Contains("facebook.com") || pageUrl.Contains("google") || pageUrl.Contains("adserver"))
					{
						continue;
					}
					if (!pageUrl.StartsWith("http")) 
					{
						pageUrl = "http:" + pageUrl;
					}

					ParserBase parser = m_ParentParserManager.GetParserForUrl(pageUrl, null, false);

					if (parser is DefaultParser)
					{
						if (depth > 0)
						{
							if (maxOtherParsers > 0)
							{
								maxOtherParsers--;
								string pageContent = RetrieveURL(pageUrl, 2500);

								// Parses the fetched iframe page with depth 0, so its own
								// unrecognized iframes are not followed; the first nested result
								// with videos is returned at once, discarding entries collected so
								// far.
								PlaylistParserResult nestedResult = ParserContent(new ParseConfig(pageUrl, parseConfig.Config, null, pageContent, parseConfig.Depth + 1, null), depth - 1) as PlaylistParserResult;
								if (nestedResult != null && nestedResult.Videos != null && nestedResult.Videos.Count > 0)
								{
									return nestedResult;
								}
							}
						}
					}
					else
					{
						// A recognized iframe is parsed by its own parser, with the current page
						// URL as the last ParseConfig argument.
						VideoParseResult videoResult = parser.ParseUrl(new ParseConfig(pageUrl, parseConfig.Config, null, null, parseConfig.Depth + 1, parseConfig.Url)) as VideoParseResult;

						if (videoResult == null || videoResult.VideoLinks == null || videoResult.VideoLinks.Count == 0)
						{
							if (pageUrl.StartsWith("https://"))
							{
								// When the https form yields no links, the same URL is retried
								// once over http.
								pageUrl = pageUrl.Replace("https://", "http://");
								videoResult = parser.ParseUrl(new ParseConfig(pageUrl, parseConfig.Config, parseConfig.Depth + 1)) as VideoParseResult;
							}
						}

						if (videoResult != null && videoResult.VideoLinks != null && videoResult.VideoLinks.Count > 0)
						{
							playlistVideos.Add(new PlaylistVideo(videoResult.Title, pageUrl, Utils.SecondsToString(videoResult.Length), videoResult.Image, ""));
							// The playlist's source label becomes that of the last parser that
							// produced a video.
							source = parser.GetSource();
						}
					}
				}
				catch
				{
				}
			}

			// Only meta-refresh targets claimed by a specific parser are parsed; DefaultParser
			// targets are skipped, so redirects are never followed recursively here.
			MatchCollection refreshes = Regex.Matches(parseConfig.PageContent, "<META[^>]*http-equiv=['\"]refresh['\"][^>]*content=['\"]\\d*;\\s*URL=(?<link>[^'\"]*)['\"][^>]*>", RegexOptions.IgnoreCase);
			foreach (Match m in refreshes)
			{
				try
				{
					string pageUrl = WebUtility.HtmlDecode(m.Groups["link"].Value);

					ParserBase parser = m_ParentParserManager.GetParserForUrl(pageUrl, null, false);

					if (parser is DefaultParser)
					{
						continue;
					}
					else
					{
						VideoParseResult videoResult = parser.ParseUrl(new ParseConfig(pageUrl, parseConfig.Config, parseConfig.Depth + 1)) as VideoParseResult;

						if (videoResult != null && videoResult.VideoLinks != null && videoResult.VideoLinks.Count > 0)
						{
							playlistVideos.Add(new PlaylistVideo(videoResult.Title, pageUrl, Utils.SecondsToString(videoResult.Length), videoResult.Image, ""));
							source = parser.GetSource();
						}
					}
				}
				catch
				{
				}
			}

			MatchCollection zapkolikIframes = Regex.Matches(parseConfig.PageContent, "<iframe [^>]*src=['\"][^'\"]*zapkolik\\.com\\/api\\/embed\\/(?<id>[^'\"]*)['\"][^>]*>");
			foreach (Match zapkolikMatch in zapkolikIframes)
			{
				try
				{
					// The id is cut at the first "?", dropping query parameters.
					string id = zapkolikMatch.Groups["id"].Value.Split('?')[0];

					// The full zapkolik page URL is found as a quoted string in the page that ends
					// with "-" plus the id.
					var fullUrlMatch = Regex.Match(parseConfig.PageContent, "\"(?<link>[^\"]*-" + id + ")\"");

					if (fullUrlMatch.Success)
					{
						// The direct cast throws on another result type, and the catch below skips
						// that embed.
						VideoParseResult zapkolikResult = (VideoParseResult)m_ZapkolikParser.ParseUrl(new ParseConfig(fullUrlMatch.Groups["link"].Value, parseConfig.Config, parseConfig.Depth + 1));

						playlistVideos.Add(new PlaylistVideo(zapkolikResult.Title, fullUrlMatch.Groups["link"].Value, Utils.SecondsToString(zapkolikResult.Length), zapkolikResult.Image, ""));
						source = m_ZapkolikParser.GetSource();
					}
				}
				catch
				{
				}
			}

			// Element 0 holds the text before the first "<video", which is why the loop starts at
			// 1.
			string[] videoTagParts = parseConfig.PageContent.Split(new string[] { "<video" }, StringSplitOptions.RemoveEmptyEntries);

			string title = GetTitle(parseConfig.PageContent);

			for (int i = 1; i < videoTagParts.Length; i++)
			{
				// Keeps only the tag's content up to its closing "</video>".
				string videoTagContent = videoTagParts[i].Split(new string[] { "</video>" }, StringSplitOptions.RemoveEmptyEntries)[0];

				// The poster attribute becomes the thumbnail, or an empty string when absent.
				string imageUrl = FindStringBetween(videoTagContent, "poster=\"", '"');

				if (imageUrl == null)
				{
					imageUrl = "";
				}
				MatchCollection links = Regex.Matches(videoTagContent, "<source(?<allData>[^>]*src=[\"'](?<link>[^\"']+)[\"'][^>]*)>");

				foreach (Match m in links)
				{
					try
					{
						// Accepts sources that look like MP4 by URL or by type attribute, but
						// rejects HLS playlists.
						if (m.Groups["link"].Value.Contains(".mp4") || m.Groups["allData"].Value.Contains("video/mp4"))
						{
							if (!m.Groups["link"].Value.Contains(".m3u8"))
							{
								string resolution = FindStringBetween(m.Groups["allData"].Value, "data-res=\"", '"');

								string videoTitle = title;

								if (resolution != null)
								{
									// A data-res value of 720 turns the title "Clip" into "[720p]
									// Clip".
									videoTitle = "[" + resolution + "p] " + videoTitle;
								}

								// The title is appended after "|(*)|" so that EmbeddedParser can
								// split it back out as the video title.
								string link = m.Groups["link"].Value + "|(*)|" + videoTitle;

								if (link.StartsWith("//"))
								{
									link = "http:" + link;
								}
								playlistVideos.Add(new PlaylistVideo(videoTitle, link, "", imageUrl, ""));
							}
						}
					}
					catch
					{
					}
				}
			}

			// Each brace-delimited block with a videoId becomes a Vimeo or YouTube link depending
			// on its "type" value; other types are ignored, and entries are numbered "Video 1",
			// "Video 2" and so on.
			MatchCollection videoIdMatches = Regex.Matches(parseConfig.PageContent, "\\{[^\\}]*\"videoId\":\"(?<videoId>[^\"]+)\"[^\\}]*\\}");
			int videoNum = 1;
			foreach (Match m in videoIdMatches)
			{
				string videoLink = null;
				if (m.ToString().Contains("\"type\":\"vimeo\""))
				{
					videoLink = "https://player.vimeo.com/video/" + m.Groups["videoId"].ToString();
				}
				else if (m.ToString().Contains("\"type\":\"youtube\""))
				{
					videoLink = "https://www.youtube.com/watch?v=" + m.Groups["videoId"].ToString();
				}
				if (videoLink != null)
				{
					Match duration = Regex.Match(m.ToString(), "\"duration\":(?<duration>\\d+)");
					string length = "";
					if (duration.Success)
					{
						// A "duration":125 value is passed to Utils.SecondsToString as 125
						// seconds.
						length = Utils.SecondsToString(int.Parse(duration.Groups["duration"].ToString()));
					}
					playlistVideos.Add(new PlaylistVideo("Video " + videoNum.ToString(), videoLink, length, "", ""));
					videoNum++;
				}
			}

			MatchCollection vimeos = Regex.Matches(parseConfig.PageContent, "\\{[^\\}]*\"vimeourl\":\"(?<videoUrl>[^\"]+)\"[^\\}]*\\}");
			int vimNum = 1;
			foreach (Match m in vimeos)
			{
				// JSON-escaped slashes are undone before matching.
				string vimeoUrl = m.Groups["videoUrl"].ToString().Replace("\\/", "/");

				Match vimeoMatch = Regex.Match(vimeoUrl, "https://vimeo.com/(?<vimeoId>[\\d]+)$");

				if (vimeoMatch.Success)
				{
					vimeoUrl = "https://player.vimeo.com/video/" + vimeoMatch.Groups["vimeoId"].ToString();
				}
				
				playlistVideos.Add(new PlaylistVideo("Video " + vimNum.ToString(), vimeoUrl, "", "", ""));
				vimNum++;
			}

			// Collects data-video-source attributes pointing at .mp4 files, tagging each with the
			// page title after the separator.
			MatchCollection fbcdns = Regex.Matches(parseConfig.PageContent, "data-video-source=[\"'](?<link>[^\"']*\\.mp4[^\"']*)[\"']");
			foreach (Match m in fbcdns)
			{
				try
				{
					title = GetTitle(parseConfig.PageContent);
					string link = HttpUtility.HtmlDecode(m.Groups["link"].Value) + "|(*)|" + title;
					if (link.StartsWith("//"))
					{
						link = "http:" + link;
					}
					playlistVideos.Add(new PlaylistVideo(title, link, "", "", ""));
				}
				catch
				{
				}
			}

			if (parseConfig.Url.Contains("say-move.org"))
				{
					string say_responseFromServer = parseConfig.PageContent;
					// The agreement form is posted only when the fetched page shows it; the reply
					// then replaces the page content for the link search below.
					if (say_responseFromServer.Contains("I agree"))
					{
						// The counter id read from the page forms the cookie name, and its value
						// combines "1-" with the current Unix time in seconds.
						string fc2cntstr = FindStringBetween(say_responseFromServer, "http://counter1.fc2.com/counter.php?id=", '"');
						Int32 unixTimestamp = (Int32)(DateTime.UtcNow.Subtract(DateTime.UnixEpoch)).TotalSeconds;

						HttpWebRequest req = (HttpWebRequest)System.Net.WebRequest.Create("http://say-move.org/a/attention.php");
						AddSourceSpecificHeaders(req);
						
						req.Method = "POST";
						req.Timeout = 5000;

						req.ContentType = "application/x-www-form-urlencoded";

						// Set after AddSourceSpecificHeaders, so any authenticator cookies are
						// replaced by these three.
						req.CookieContainer = new CookieContainer();

						req.CookieContainer.Add(new Cookie("fc2cnt_" + fc2cntstr, "1-" + unixTimestamp.ToString(), "/", ".say-move.org"));
						req.CookieContainer.Add(new Cookie("adult_at", "1", "/", ".say-move.org"));
						req.CookieContainer.Add(new Cookie("url_at", HttpUtility.UrlEncode(parseConfig.Url), "/", ".say-move.org"));

						string body = "I+Agree=I+Agree&atmode=ok";
						byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);

						using (Stream stream = req.GetRequestStream())
						{
							stream.Write(bytes, 0, bytes.Length);
						}

						// Get the response.
						HttpWebResponse webResponse = null;
						try
						{
							webResponse = (HttpWebResponse)req.GetResponse();
						}
						catch (Exception ex)
						{
							req.Abort();
							throw ex;
						}

						// Get the stream containing content returned by the server.
						using System.IO.Stream dataStream = webResponse.GetResponseStream();

						// Open the stream using a StreamReader for easy access.
						System.Text.Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
						System.IO.StreamReader reader = new System.IO.StreamReader(dataStream, encode);

						say_responseFromServer = reader.ReadToEnd();

						// Cleanup the streams and the response.
						webResponse.Close();
					}
					if (say_responseFromServer.Contains("Link to the distributor of this video"))
					{
						string newUrlFromAnotherSite = say_responseFromServer.Split(new string[] { "\">Link to the distributor of this video" }, StringSplitOptions.None)[0].Split('"').Last();

						playlistVideos.Add(new PlaylistVideo(GetTitle(parseConfig.PageContent), newUrlFromAnotherSite, "", "", ""));
					}
				}

			// The fallbacks run in order and each only when nothing was found: anchors for known
			// parsers, then the first quoted media URL, then anchors with blind guessing.
			if (playlistVideos.Count == 0)
			{
				playlistVideos = ExtractLinks(parseConfig, false);
			}
			if (playlistVideos.Count == 0)
			{
				// Accepts escaped slashes such as "https:\/\/", which are undone below; the
				// double-quoted form is tried first and the single-quoted form second.
				Match m = Regex.Match(parseConfig.PageContent, "\"(?<link>(https?:)?\\\\?/\\\\?/[^\"]*\\.(?<format>mp4|mp3|flv|webm)[^\"]*)\"");
				if (!m.Success)
				{
					m = Regex.Match(parseConfig.PageContent, "'(?<link>(https?:)?\\\\?/\\\\?/[^']*\\.(?<format>mp4|mp3|flv|webm)[^']*)'");
				}

				if (m.Success)
				{
					string link = m.Groups["link"].Value;

					if (link.Contains("\\/"))
					{
						link = link.Replace("\\/", "/");
					}

					link = HttpUtility.HtmlDecode(link);

					if (link.StartsWith("//"))
					{
						link = parseConfig.Url.Split(':').First() + ":" + link;
					}
					string linkTitle = GetTitle(parseConfig.PageContent);

					if (!link.Contains(".m3u8") && !link.Contains(".webmanifest"))
					{
						playlistVideos.Add(new PlaylistVideo(linkTitle, link, "", "", ""));
					}
				}
			}
			if (playlistVideos.Count == 0)
			{
				playlistVideos = ExtractLinks(parseConfig, true);
			}

			if (playlistVideos.Count > 0 && Online)
			{
				// Iterates backwards so RemoveAt does not shift entries that are still to be
				// checked.
				for (int i = playlistVideos.Count - 1; i >= 0; i--)
				{
					if (playlistVideos[i].VideoUrl.Contains("fbcdn"))
					{
						playlistVideos.RemoveAt(i);
					}
				}
			}

			if (playlistVideos.Count > 0)
			{
				title = GetTitle(parseConfig.PageContent);

				if (string.IsNullOrEmpty(title))
				{
					title = "Embedded videos";
				}
				// The playlist thumbnail comes from the first entry, and the page title or
				// "Embedded videos" becomes the playlist title.
				return new PlaylistParserResult(playlistVideos, title, source, playlistVideos[0].Image, AuthenticationManager.AuthenticationNeededReason.None, parseConfig.Url, false, "", false);
			}
			else if (m_Authenticator != null && m_Authenticator.LoggedInState != LoginStatus.Success)
			{
				// Finding nothing while an authenticator failed to log in is reported as
				// IncorrectCredentials for the page host.
				string host = new Uri(parseConfig.Url).Host;
				return new VideoParseResult(null, null, host, "", 0, "", "", AuthenticationNeededReason.IncorrectCredentials, parseConfig.Url, "", "");
			}

			return EmptyParseResult();
		}

		private List<PlaylistVideo> ExtractLinks(ParseConfig parseConfig, bool blindguess)
		{
			List<PlaylistVideo> res = new List<PlaylistVideo>();
			
			List<string> alreadyTestedAndApproved = new List<string>();

			// Only absolute http(s) anchors are considered.
			MatchCollection links = Regex.Matches(parseConfig.PageContent, "<a[^>]*href=[\"'](?<link>https?://[^\"']*)[\"'][^>]*>");

			foreach (Match m in links)
			{
				string link = m.Groups["link"].Value;

				// Image links are skipped, and only accepted links are remembered, so a rejected
				// link that repeats is tested again.
				if (link.EndsWith(".jpg") || link.EndsWith(".gif") || alreadyTestedAndApproved.Contains(link))
				{
					continue;
				}
				else
				{

					ParserBase parser = m_ParentParserManager.GetParserForUrl(link, blindguess);

					// Keeps links that a specific, non-playlist parser claims.
					if (parser != null && !(parser is DefaultParser) && !parser.IsPlaylist(link))
					{
						int endIndex = parseConfig.PageContent.IndexOf("</a>", m.Index);
						if (endIndex < 0)
						{
							endIndex = parseConfig.PageContent.Length;
						}
						// The title is the text after the last '>' before "</a>": '<a
						// href="u">Clip</a>' gives "Clip".
						string title = parseConfig.PageContent.Substring(m.Index, endIndex - m.Index).Split('>').Last().Trim();
						res.Add(new PlaylistVideo(title, link, "", "", ""));
						alreadyTestedAndApproved.Add(link);
					}
				}
			}
			return res;
		}

		internal static string GetTitle(string html)
		{
			// Returns the HTML-decoded, trimmed text of the first title tag, or null when none
			// exists.
			Match m = Regex.Match(html, @"<title[^>]*>(?<title>[^<]*)</title>", RegexOptions.IgnoreCase);

			if (m.Success)
			{
				return HttpUtility.HtmlDecode(m.Groups["title"].Value).Trim();
			}
			return null;
		}

		public override string GetSource()
		{
			// This label goes on results this parser builds itself and is the starting source in
			// ParserContent until a nested parser's label replaces it.
			return "YouTube";
		}

		public override ParseResult EmptyParseResult()
		{
			// The empty result has a null video list and empty strings.
			return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationNeededReason.None, "", true, "", false);
		}
	}
}
