using System;

namespace Parser.Parsers.YouTubeParser
{
    public static class deciphering_functions
    {
        public static string decipherN(string n, string sourceUrl, YouTubeParser parser)
        {
            throw new NotImplementedException();
        }
    }
}
