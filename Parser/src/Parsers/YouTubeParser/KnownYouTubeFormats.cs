using System.Collections.Generic;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    /// <summary>
    /// YouTube's itag numbers: container, height (0 for sound only), sound kbps (-1 for picture only), 3D, 60 fps.
    /// </summary>
    public static class KnownYouTubeFormats
    {
        /// <summary>
        /// Keys must be unique, because a duplicate itag makes the collection initializer throw
        /// during type initialization. Several itags share identical values (13 and 17, for
        /// example), and one height can appear under many itags.
        /// </summary>
        private static readonly Dictionary<int, FormatInfo> m_Formats = new Dictionary<int, FormatInfo>
        {
            // picture and sound in one file
            { 5, new FormatInfo("flv", 240, 64) }, { 6, new FormatInfo("flv", 270, 64) }, { 34, new FormatInfo("flv", 360, 128) }, { 35, new FormatInfo("flv", 480, 128) },
            { 13, new FormatInfo("3gp", 144, 24) }, { 17, new FormatInfo("3gp", 144, 24) }, { 36, new FormatInfo("3gp", 240, 38) },
            { 18, new FormatInfo("mp4", 360, 96) }, { 22, new FormatInfo("mp4", 720, 192) }, { 37, new FormatInfo("mp4", 1080, 192) }, { 38, new FormatInfo("mp4", 3072, 192) },
            { 59, new FormatInfo("mp4", 480, 128) }, { 78, new FormatInfo("mp4", 480, 128) },
            { 43, new FormatInfo("webm", 360, 128) }, { 44, new FormatInfo("webm", 480, 128) }, { 45, new FormatInfo("webm", 720, 192) }, { 46, new FormatInfo("webm", 1080, 192) },
            { 82, new FormatInfo("mp4", 360, 128, true, false) }, { 83, new FormatInfo("mp4", 480, 128, true, false) }, { 84, new FormatInfo("mp4", 720, 192, true, false) }, { 85, new FormatInfo("mp4", 1080, 192, true, false) },
            { 100, new FormatInfo("webm", 360, 128, true, false) }, { 101, new FormatInfo("webm", 480, 192, true, false) }, { 102, new FormatInfo("webm", 720, 192, true, false) },
            // HLS (live)
            { 91, new FormatInfo("mp4", 144, 48) }, { 92, new FormatInfo("mp4", 240, 48) }, { 93, new FormatInfo("mp4", 360, 128) }, { 94, new FormatInfo("mp4", 480, 128) },
            { 95, new FormatInfo("mp4", 720, 256) }, { 96, new FormatInfo("mp4", 1080, 256) }, { 132, new FormatInfo("mp4", 240, 48) }, { 151, new FormatInfo("mp4", 72, 24) },
            // DASH mp4 picture only (H.264, AV1)
            { 160, new FormatInfo("mp4", 144, -1) }, { 133, new FormatInfo("mp4", 240, -1) }, { 134, new FormatInfo("mp4", 360, -1) }, { 135, new FormatInfo("mp4", 480, -1) },
            { 212, new FormatInfo("mp4", 480, -1) }, { 136, new FormatInfo("mp4", 720, -1) }, { 137, new FormatInfo("mp4", 1080, -1) }, { 264, new FormatInfo("mp4", 1440, -1) },
            { 138, new FormatInfo("mp4", 2160, -1) }, { 266, new FormatInfo("mp4", 2160, -1) },
            { 298, new FormatInfo("mp4", 720, -1, false, true) }, { 299, new FormatInfo("mp4", 1080, -1, false, true) }, { 304, new FormatInfo("mp4", 1440, -1, false, true) }, { 305, new FormatInfo("mp4", 2160, -1, false, true) },
            { 394, new FormatInfo("mp4", 144, -1) }, { 395, new FormatInfo("mp4", 240, -1) }, { 396, new FormatInfo("mp4", 360, -1) }, { 397, new FormatInfo("mp4", 480, -1) },
            { 398, new FormatInfo("mp4", 720, -1) }, { 399, new FormatInfo("mp4", 1080, -1) }, { 400, new FormatInfo("mp4", 1440, -1) }, { 401, new FormatInfo("mp4", 2160, -1) },
            { 402, new FormatInfo("mp4", 4320, -1) }, { 571, new FormatInfo("mp4", 4320, -1) },
            // DASH webm picture only (VP8, VP9)
            { 167, new FormatInfo("webm", 360, -1) }, { 168, new FormatInfo("webm", 480, -1) }, { 169, new FormatInfo("webm", 720, -1) }, { 170, new FormatInfo("webm", 1080, -1) },
            { 218, new FormatInfo("webm", 480, -1) }, { 219, new FormatInfo("webm", 480, -1) }, { 278, new FormatInfo("webm", 144, -1) }, { 242, new FormatInfo("webm", 240, -1) },
            { 243, new FormatInfo("webm", 360, -1) }, { 244, new FormatInfo("webm", 480, -1) }, { 245, new FormatInfo("webm", 480, -1) }, { 246, new FormatInfo("webm", 480, -1) },
            { 247, new FormatInfo("webm", 720, -1) }, { 248, new FormatInfo("webm", 1080, -1) }, { 271, new FormatInfo("webm", 1440, -1) }, { 272, new FormatInfo("webm", 2160, -1) },
            { 313, new FormatInfo("webm", 2160, -1) },
            { 302, new FormatInfo("webm", 720, -1, false, true) }, { 303, new FormatInfo("webm", 1080, -1, false, true) }, { 308, new FormatInfo("webm", 1440, -1, false, true) }, { 315, new FormatInfo("webm", 2160, -1, false, true) },
            { 330, new FormatInfo("webm", 144, -1, false, true) }, { 331, new FormatInfo("webm", 240, -1, false, true) }, { 332, new FormatInfo("webm", 360, -1, false, true) }, { 333, new FormatInfo("webm", 480, -1, false, true) },
            { 334, new FormatInfo("webm", 720, -1, false, true) }, { 335, new FormatInfo("webm", 1080, -1, false, true) }, { 336, new FormatInfo("webm", 1440, -1, false, true) }, { 337, new FormatInfo("webm", 2160, -1, false, true) },
            // DASH sound only
            { 139, new FormatInfo("m4a", 0, 48) }, { 140, new FormatInfo("m4a", 0, 128) }, { 141, new FormatInfo("m4a", 0, 256) }, { 256, new FormatInfo("m4a", 0, 192) },
            { 258, new FormatInfo("m4a", 0, 384) }, { 325, new FormatInfo("m4a", 0, 384) }, { 328, new FormatInfo("m4a", 0, 384) },
            { 171, new FormatInfo("webm", 0, 128) }, { 172, new FormatInfo("webm", 0, 256) }, { 249, new FormatInfo("webm", 0, 50) }, { 250, new FormatInfo("webm", 0, 70) },
            { 251, new FormatInfo("webm", 0, 160) }
        };

        /// <returns>The itag's format, or null for an itag this table does not know.</returns>
        public static FormatInfo GetFormatInfoForYouTubeItag(int itag)
        {
            FormatInfo formatInfo;
            // The same FormatInfo instance goes to every caller asking for an itag, so changing a
            // returned object changes it for every later lookup.
            return m_Formats.TryGetValue(itag, out formatInfo) ? formatInfo : null;
        }
    }
}
