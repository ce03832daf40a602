/*
 * Turns a direct media URL into a single video link without any network request, including the
 * "url|(*)|title" strings that DefaultParser builds. IsUrlSupported decides which URLs qualify.
 * ParserContent splits on the separator, infers the file type from the URL part and takes the
 * title from the second part or from a host hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
	public class EmbeddedParser : ParserBase
	{
		public EmbeddedParser(AuthenticatorBase authenticator) : base(authenticator)
		{
		}

		public override string GetId(string Url)
		{
			return "dummy" + Configuration.GlobalConfiguration.MD5(Url);
		}

		public override ParserId GetParserId()
		{
			return ParserId.Embedded;
		}
		
		public override bool IsUrlSupported(string Url)
		{
			if(Url.EndsWith(".gif") || Url.EndsWith(".jpg") || Url.Contains(".mp4") || Url.Contains(".mp3") || Url.Contains("|(*)|"))
			{
				if (Regex.Match(Url, "[^/]/[^/]").Success)//we must force the parser to fail if  we receive any of those garbage links from default parser
				{
					// The URL part before the separator must contain no space.
					return !Url.Split(new string[] { "|(*)|" }, StringSplitOptions.None)[0].Contains(" "); 
				}
			}
			return false;
		}

		public override bool IsTitleSupported (string title)
		{
			return false;
		}

		public override string FixTitle (string title)
		{
			return title;
		}
		
		public override ParseResult ParseUrl(ParseConfig parseConfig)
		{
			return ParserContent(parseConfig);
		}

		protected override ParseResult ParserContent(ParseConfig parseConfig)
		{
			string[] dataSplit = parseConfig.Url.Split(new string[] { "|(*)|" }, StringSplitOptions.None);
			List<VideoLink> videoLinks = new List<VideoLink>();

			// MP4 is the default, and the first matching check below wins.
			string ext = "mp4";

			if (dataSplit[0].EndsWith(".gif"))
			{
				ext = "gif";
			}
			else if (dataSplit[0].EndsWith(".jpg"))
			{
				ext = "jpg";
			}
			else if (dataSplit[0].Contains(".mp3"))
			{
				ext = "mp3";
			}
			else if (dataSplit[0].Contains(".flv"))
			{
				ext = "flv";
			}
			else if (dataSplit[0].Contains(".webm"))
			{
				ext = "webm";
			}

			// Produces exactly one link, with fixed format values, pointing at the URL part.
			videoLinks.Add(new VideoLink(dataSplit[0], new FormatInfo(ext, 480, 128, false, false)));
			return new VideoParseResult(null, videoLinks, GetSource(), GetTitle(dataSplit), 0, null, "", AuthenticationNeededReason.None, parseConfig.Url, "", "");
		}

		private string GetTitle(string[] dataSplit)
		{
			// The title after the separator takes priority; otherwise a host hint in the URL names
			// the site, and "Video" is the final default.
			string title = "Video";
			if (dataSplit.Length > 1)
			{
				title = dataSplit[1];
			}
			else if (dataSplit[0].Contains("tumblr"))
			{
				title = "Tumblr";
			}
			else if (dataSplit[0].Contains("instagram"))
			{
				title = "Instagram";
			}
			else if (dataSplit[0].Contains("fbcdn"))
			{
				title = "Facebook";
			}
			else if (dataSplit[0].Contains("twimg"))
			{
				title = "Twitter";
			}
			return title;
		}

		public override string GetSource()
		{
			return "Embedded";
		}

		public override ParseResult EmptyParseResult()
		{
			return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.None, "", "", "");
		}
	}
}
