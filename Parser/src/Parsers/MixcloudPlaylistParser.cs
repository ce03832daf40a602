/*
 * Lists the uploads shown on a Mixcloud profile page or one of its listing pages as a playlist.
 * ParserContent takes the title from the page's title tag and the user from the first URL path
 * segment. It builds one entry for each span element that carries m-url, m-title and
 * m-thumbnail-url attributes in that order. The playlist image is the first entry's thumbnail.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using Parser.Parsers.Base;
using System.Web;

namespace Parser.Parsers
{
    public class MixcloudPlaylistParser : ParserBase
    {
        public MixcloudPlaylistParser(AuthenticationManager.AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        public override bool IsPlaylist(string Url)
        {
            return true;
        }

        public override bool IsTitleSupported(string title)
        {
            return title.EndsWith(" | Mixcloud");
        }

        public override string FixTitle(string title)
        {
            return title.Replace(" | Mixcloud", "");
        }

        public override bool IsUrlSupported(string Url)
        {
            // Needs a slash after the user segment, followed by the end of the URL or one of the
            // listing keywords. For example, "mixcloud.com/dj/" and "mixcloud.com/dj/favorites"
            // match, while "mixcloud.com/dj" does not.
            return Regex.Match(Url, @"(https?://)?(www\.)?mixcloud\.com/[^/]+/($|uploads|favorites|listens|playlists)").Success;
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            string title = FixTitle(HttpUtility.HtmlDecode(FindStringBetween(parseConfig.PageContent, "<title>", "</title>")));
            // The owner is the text between "mixcloud.com/" and the next '/'.
            string user = FindStringBetween(parseConfig.Url, "mixcloud.com/", '/');
            List<PlaylistVideo> videos = GetVideos(parseConfig.PageContent);
            string firstVideoImage = GetFirstVideoImage(videos);

            return new PlaylistParserResult(videos, title, GetSource(), firstVideoImage, AuthenticationManager.AuthenticationNeededReason.none, parseConfig.Url, true, user);
        }

        static string GetFirstVideoImage(List<PlaylistVideo> videos)
        {
            // With no matched entries, the playlist image is null rather than "".
            if(videos.Count > 0)
            {
                return videos[0].Image;
            }

            return null;
        }

        List<PlaylistVideo> GetVideos(string html)
        {
            MatchCollection mc = Regex.Matches(html, @"<span[^>]*m\-url=""(?<link>[^""]+)""[^>]*m\-title=""(?<title>[^""]*)""[^>]*m\-thumbnail\-url=""(?<image>[^""]*)""");
            List<PlaylistVideo> videos = new List<PlaylistVideo>();

            foreach(Match m in mc)
            {
                videos.Add(new PlaylistVideo(m.Groups["title"].Value, "https://www.mixcloud.com" + m.Groups["link"].Value, "", m.Groups["image"].Value, ""));
            }

            return videos;
        }

        public override ParseResult EmptyParseResult()
        {
            return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationManager.AuthenticationNeededReason.none, "", true, "");
        }

        public override string GetSource()
        {
            return "Mixcloud";
        }

        public override ParserId GetParserId()
        {
            return ParserId.MixcloudPlaylist;
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);

            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticationManager.AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }

        public override bool IsFormatSupported(string format)
        {
            // Same rule as the single-upload parser: any format except mp4.
            return format != "mp4";
        }
    }
}
