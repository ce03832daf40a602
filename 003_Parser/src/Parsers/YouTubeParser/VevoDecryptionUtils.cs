using System;

namespace Parser.Parsers.YouTubeParser
{
    public static class VevoDecryptionUtils
    {
        public static string decryptVevo(string s, string htmlContent, YouTubeParser parser)
        {
            throw new NotImplementedException();
        }
    }
}
