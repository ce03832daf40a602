using System;
using System.Collections.Generic;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class YouKuParser : ParserBase
    {
        public YouKuParser(AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        public override bool IsUrlSupported(string Url)
        {
            return base.IsUrlSupported(Url) && Url.ToLower().Contains("youku.com/");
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
    }
}
