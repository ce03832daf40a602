/*
 * Turns a Tudou listplay page into a playlist. The list id is cut from the URL and sent to a JSONP
 * list endpoint. Each brace-delimited object in the response is read by regular expressions for
 * itemCode, totalTime and title, without a JSON parser. The list title comes from the page's
 * <title> tag, and the list image from a pic value in the page script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TudouListplayParser : ParserBase
    {
        public TudouListplayParser(AuthenticationManager.AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        public override bool IsPlaylist(string Url)
		{
			return true;
		}

		public override string GetSource()
		{
			return "Tudou";
		}

		public override ParserId GetParserId()
		{
			return ParserId.TudouListplay;
		}

		public override bool IsTitleSupported(string title)
        {
            return title.Contains("_土豆_高清视频在线观看");
        }

        public override string FixTitle(string title)
        {
            // Keeps the text before the site suffix "_土豆_高清视频在线观看".
            return title.Split(new string[] { "_土豆_高清视频在线观看" }, StringSplitOptions.RemoveEmptyEntries)[0];
        }

        public override bool IsUrlSupported(string Url)
		{
			// Requires at least 5 alphanumeric characters after "tudou.com/listplay/".
			return base.IsUrlSupported(Url) && Regex.Match(Url, "tudou.com/listplay/[0-9a-zA-Z]{5,}/?").Success;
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

		protected override ParseResult ParserContent(ParseConfig parseConfig)
		{
			string urlid = GetUrlID(parseConfig.Url);

			string response = RetrieveURL("http://www.tudou.com/tvp/getMultiTvcCodeByAreaCode.action?jsoncallback=page_play_model_pListModelList__getTvp&type=2&codes=" + urlid + "&app=2&areaCode=900000");
			// [^}]* matches only objects without a '}' inside, so an object with a nested object
			// is cut at its first closing brace.
			MatchCollection matchCollection = Regex.Matches(response, "\\{(?<item>[^\\}]*)\\}");
			List<PlaylistVideo> videos = new List<PlaylistVideo>();
			int trackNumber = 1;
			foreach (Match item in matchCollection)
			{
				string videoUrl = GetConfigurationValue(item.Groups["item"].Value, "itemCode");
				// Objects without an itemCode are skipped and do not advance trackNumber.
				if (videoUrl != null)
				{
					videoUrl = "http://www.tudou.com/programs/view/" + videoUrl;
					string image = "";
					// totalTime is divided by 1000 with integer division, so 125400 becomes 125
					// seconds before formatting. A missing totalTime gives 0.
					string dur = Utils.SecondsToString(GetConfigurationValue(item.Groups["item"].Value, "totalTime", 0) / 1000);
					// The fallback title counts only kept items, so the third video with no title
					// becomes "track 3".
					string title = GetConfigurationValue(item.Groups["item"].Value, "title", "track " + trackNumber.ToString());
					videos.Add(new PlaylistVideo(title, videoUrl, dur, image));
					trackNumber++;
				}
			}
			string listImage = "";
			Match match = Regex.Match(parseConfig.PageContent, "\\,pic\\s*:\\s*'(?<image>[^']*)'");
			if (match.Success)
			{
				listImage = match.Groups["image"].Value;
			}
			return new PlaylistParserResult(videos, GetTitle(parseConfig.PageContent), GetSource(), listImage, AuthenticationManager.AuthenticationNeededReason.None, parseConfig.Url);
		}

        private string GetTitle(string pageContent)
        {
            return FixTitle(FindStringBetween(pageContent, "<title>", "</title>"));
        }

		private string GetConfigurationValue(string item, string field, string defaultValue = null)
		{
			// The field name is inserted into the pattern as is, and the value must be a non-empty
			// quoted string.
			Match match = Regex.Match(item, "\"" + field + "\"\\s*:\\s*\"(?<field>[^\"]+)\"");
			if (match.Success)
			{
				return match.Groups["field"].Value;
			}
			return defaultValue;
		}

		private int GetConfigurationValue(string item, string field, int defaultValue)
		{
			// The digits must be followed by a non-digit, so "totalTime":125400, yields 125400. A
			// value beyond the Int32 range makes int.Parse throw an OverflowException.
			Match match = Regex.Match(item, "\"" + field + "\"\\s*:\\s*(?<field>\\d+)[^\\d]");
			if (match.Success)
			{
				return int.Parse(match.Groups["field"].Value);
			}
			return defaultValue;
		}


        private string GetUrlID(string Url)
        {
            // Takes the segment between "/listplay/" and the next '/', then drops everything from
            // its first '.', so "abcde.html" becomes "abcde".
            return FindStringBetween(Url, "/listplay/", "/").Split(new char[] { '.' })[0];
        }

		public override ParseResult EmptyParseResult()
		{
			return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationManager.AuthenticationNeededReason.None, "");
		}
	}
}
