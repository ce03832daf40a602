using System;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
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
            throw new NotImplementedException();
        }

        public override ParseResult EmptyParseResult()
        {
            throw new NotImplementedException();
        }
    }
}
