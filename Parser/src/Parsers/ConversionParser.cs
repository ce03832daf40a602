/*
 * Wraps a local file path as a one-link video parse result. ParseUrl is overridden to call
 * ParserContent directly on the given config. That method builds the link URL by prefixing the
 * path with "file:", takes the format from the lowercased extension, and uses the file name
 * without its extension as the title. Every URL is reported as supported, and no title is.
 */
using AuthenticationManager;
using Configuration;
using History;
using Parser.Parsers.Base;
using System;
using System.Collections.Generic;

namespace Parser.Parsers
{
    public class ConversionParser: ParserBase
    {
        public ConversionParser():base(null) { }
        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            return ParserContent(parseConfig);
        }
        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            var videoLinks = new List<VideoLink>();
            // For "C:\clips\Talk.MKV" the format is "mkv"; a path with no dot gives LastIndexOf
            // -1, so the whole lowercased path becomes the format.
            videoLinks.Add(new VideoLink("file:" + parseConfig.Url, new FormatInfo(parseConfig.Url.Substring(parseConfig.Url.LastIndexOf('.') + 1).ToLower(), 480, 256)));

            // Takes the text after the last backslash or slash, so "C:\clips\Talk.MKV" gives
            // "Talk.MKV", trimmed below to "Talk"; a name without a dot stays whole.
            var title = parseConfig.Url.Substring(parseConfig.Url.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            if (title.LastIndexOf('.') >= 0)
            {
                title = title.Substring(0, title.LastIndexOf('.'));
            }
            return new VideoParseResult(null, videoLinks, GetSource(), title, 0, "", "", AuthenticationNeededReason.NotNeeded, parseConfig.Url, "", "");
        }
        public override bool IsUrlSupported(string Url)
        {
            return true;
        }
        public override string GetSource()
        {
            return "Local File";
        }
        public override bool IsTitleSupported(string title)
        {
            return false;
        }
        public override string FixTitle(string title)
        {
            return title;
        }
        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.NotNeeded, "", "", "");
        }
    }
}
