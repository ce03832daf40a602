using System;
using System.Collections.Generic;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TwitterWimgParser : ParserBase
    {
        public TwitterWimgParser(AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        public override bool IsTitleSupported(string title)
        {
            throw new NotImplementedException();
        }

        public override string FixTitle(string title)
        {
            throw new NotImplementedException();
        }

        public override string GetSource()
        {
            throw new NotImplementedException();
        }

        public override ParseResult EmptyParseResult()
        {
            throw new NotImplementedException();
        }

        public List<VideoLink> GetVideosTwimg(string vmapContent)
        {
            throw new NotImplementedException();
        }

        public List<VideoLink> TwitterM3U8ToVideoLinks(string m3u8Url)
        {
            throw new NotImplementedException();
        }
    }
}
