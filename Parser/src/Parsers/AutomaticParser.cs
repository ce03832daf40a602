using System;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// Download by name: searches YouTube for the name and parses the first video found.
    /// </summary>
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
            return m_YouTubeParser.GetSource();
        }

        public override ParseResult EmptyParseResult()
        {
            return m_YouTubeParser.EmptyParseResult();
        }

        /// <summary>
        /// parseConfig.Url is the name to search for.
        /// </summary>
        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            PlaylistParserResult found = m_SearchParser.ParseUrl(new ParseConfig(parseConfig.Url, parseConfig.Config, parseConfig.Depth)) as PlaylistParserResult;
            if (found == null || found.Videos.Count == 0)
            {
                return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.VideoNotFound, parseConfig.Url, "", "");
            }
            return m_YouTubeParser.ParseUrl(new ParseConfig(found.Videos[0].VideoUrl, parseConfig.Config, parseConfig.Depth + 1));
        }
    }
}
