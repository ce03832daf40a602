using System;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class AutomaticParser : ParserBase
    {
        private YouTubeSearchResultParser m_SearchParser;
        private YouTubeParser.YouTubeParser m_YouTubeParser;

        public AutomaticParser(YouTubeSearchResultParser searchParser, YouTubeParser.YouTubeParser youTubeParser) : base(youTubeParser.Authenticator)
        {
            m_SearchParser = searchParser;
            m_YouTubeParser = youTubeParser;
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
