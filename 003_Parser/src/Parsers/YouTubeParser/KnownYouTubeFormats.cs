using System;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    public static class KnownYouTubeFormats
    {
        public static FormatInfo GetFormatInfoForYouTubeItag(int itag)
        {
            throw new NotImplementedException();
        }
    }
}
