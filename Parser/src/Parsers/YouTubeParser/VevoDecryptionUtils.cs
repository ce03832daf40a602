namespace Parser.Parsers.YouTubeParser
{
    public static class VevoDecryptionUtils
    {
        /// <summary>
        /// Deciphers a link's "s" with the signature function of the player script the page names.
        /// </summary>
        public static string decryptVevo(string s, string htmlContent, YouTubeParser parser)
        {
            // s must already be URL-decoded. The player script is located through htmlContent.
            return deciphering_functions.Run(deciphering_functions.SignatureFunctionPatterns, s, htmlContent, parser);
        }
    }
}
