/*
 * Handles Tudou video pages under ".tudou.com/v/" by handing both parsing and id extraction to the
 * YouKuParser it was given. This class itself supplies only the Tudou URL test, the source name,
 * the title cleanup and the parser id. The same YouKuParser instance is used for every call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;
using System;
using System.Net;
using System.Web;

namespace Parser.Parsers
{
    public class TudouInsideYouKuParser : ParserBase
    {
        private YouKuParser youkuParser;

        public TudouInsideYouKuParser(YouKuParser youkuParser, AuthenticationManager.AuthenticatorBase authenticator) : base(authenticator)
        {
            this.youkuParser = youkuParser;
        }



        public override bool IsUrlSupported(string Url)
        {
            return base.IsUrlSupported(Url) && Url.Contains(".tudou.com/v/");
        }

        public override string GetSource()
        {
            return "Tudou";
        }

		public override bool IsTitleSupported(string title)
		{
			return title.Contains("_土豆视频");
		}

		public override string FixTitle(string title)
		{
			// Removes every occurrence of the site suffix "_土豆视频", wherever it appears in the
			// title.
			return title.Replace("_土豆视频", "");
		}

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            return youkuParser.ParseUrl(parseConfig);
        }



        /// <summary>
        /// Reports a playlist exactly when Online is true, whatever the URL.
        /// </summary>
        public override bool IsPlaylist(string Url)
        {
            if (Online)
            {
                return true;
            }
            return false;
        }

        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationManager.AuthenticationNeededReason.None, "");
        }

        public override ParserId GetParserId()
        {
            return ParserId.Tudou;
        }

        public override string GetId(string Url)
        {
            return youkuParser.GetId(Url);
        }
	}
}
