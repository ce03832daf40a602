using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// Reads the video answers of video.twimg.com (VMAP, HLS playlists) for the TwitterParser.
    /// </summary>
    public class TwitterWimgParser : ParserBase
    {
        public TwitterWimgParser(AuthenticatorBase authenticator) : base(authenticator)
        {
        }

        /// <summary>
        /// Returns false for every title, so no page title ever matches this parser.
        /// </summary>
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
            return "Twitter";
        }

        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.None, "");
        }

        /// <summary>
        /// The links of a VMAP answer: its video variants (mp4 files, HLS master playlists), else its MediaFile.
        /// </summary>
        public List<VideoLink> GetVideosTwimg(string vmapContent)
        {
            // The links come in document order: the variants first, with each HLS master expanded
            // into its own variants.
            List<VideoLink> videos = new List<VideoLink>();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(vmapContent);
            foreach (XmlElement variant in doc.SelectNodes("//*[local-name()='videoVariant']"))
            {
                string url = WebUtility.UrlDecode(variant.GetAttribute("url"));
                // Any URL containing ".m3u8" is treated as an HLS master playlist and expanded
                // into one link per variant. Any other URL is a single mp4 file.
                if (url.Contains(".m3u8"))
                {
                    videos.AddRange(TwitterM3U8ToVideoLinks(url));
                }
                else
                {
                    // The 128 kbps sound figure is fixed here. It is not read from the answer.
                    videos.Add(new VideoLink(url, new FormatInfo("mp4", GetHeightFromUrl(url), 128, false, false)));
                }
            }
            XmlNode mediaFile = doc.SelectSingleNode("//*[local-name()='MediaFile']");
            // MediaFile is read only when no variant gave a link. A VMAP that has both yields only
            // the variants.
            if (videos.Count == 0 && mediaFile != null)
            {
                // InnerText keeps the whitespace around the URL, and Trim removes it.
                string url = mediaFile.InnerText.Trim();
                videos.Add(new VideoLink(url, new FormatInfo("mp4", GetHeightFromUrl(url), 128, false, false)));
            }
            return videos;
        }

        /// <summary>
        /// One link per variant of an HLS master playlist, with the height its RESOLUTION gives; each link holds
        /// the variant's segments (its EXT-X-MAP first) and, when the variant names an audio group, its audio.
        /// </summary>
        public List<VideoLink> TwitterM3U8ToVideoLinks(string m3u8Url)
        {
            List<VideoLink> videos = new List<VideoLink>();
            string master = RetrieveURL(m3u8Url);
            // A variant matches only when its URI line follows the STREAM-INF line right after
            // "\n" and holds no '#'.
            foreach (Match m in Regex.Matches(master, @"#EXT-X-STREAM-INF:(?<info>[^\n]*)\n(?<uri>[^\n#]+)"))
            {
                string info = m.Groups["info"].Value;
                Match resolution = Regex.Match(info, @"RESOLUTION=\d+x(?<height>\d+)");
                // Relative variant URIs resolve against the master URL. For example, "v/720.m3u8"
                // under ".../pl/master.m3u8" gives ".../pl/v/720.m3u8". int.Parse throws a
                // FormatException for a variant without RESOLUTION.
                VideoLink video = GetSegmentsLink(new Uri(new Uri(m3u8Url), m.Groups["uri"].Value.Trim()).ToString(), int.Parse(resolution.Groups["height"].Value), false);
                string group = FindStringBetween(info, "AUDIO=\"", "\"");
                if (group != null)
                {
                    // The audio playlist is the first EXT-X-MEDIA line whose GROUP-ID equals the
                    // variant's AUDIO value. The group name is escaped so that its dots or
                    // brackets match literally.
                    Match audio = Regex.Match(master, "#EXT-X-MEDIA:[^\\n]*GROUP-ID=\"" + Regex.Escape(group) + "\"[^\\n]*URI=\"(?<uri>[^\"]+)\"");
                    // Height 0 and audio = true mark this link as sound. With an EXT-X-MAP its
                    // format becomes m4a.
                    video.Audio = GetSegmentsLink(new Uri(new Uri(m3u8Url), audio.Groups["uri"].Value).ToString(), 0, true);
                }
                videos.Add(video);
            }
            return videos;
        }

        private VideoLink GetSegmentsLink(string playlistUrl, int height, bool audio)
        {
            string playlist = RetrieveURL(playlistUrl);
            List<string> urls = new List<string>();
            // The EXT-X-MAP initialization file is added before any segment, so
            // IsFirstFileIsMetaDataFile can point at the first entry.
            string map = FindStringBetween(playlist, "#EXT-X-MAP:URI=\"", "\"");
            if (map != null)
            {
                urls.Add(new Uri(new Uri(playlistUrl), map).ToString());
            }
            // In Multiline mode, every line that does not start with '#' or whitespace is a
            // segment URI, kept in playlist order. A trailing "\r" is left out.
            foreach (Match m in Regex.Matches(playlist, @"^(?<uri>[^#\s][^\r\n]*)", RegexOptions.Multiline))
            {
                urls.Add(new Uri(new Uri(playlistUrl), m.Groups["uri"].Value).ToString());
            }
            // Without an EXT-X-MAP the segments are labelled "ts". With one they are labelled mp4,
            // or m4a for sound.
            VideoLink link = new VideoLink(urls, new FormatInfo(map == null ? "ts" : (audio ? "m4a" : "mp4"), height, 128, false, false));
            link.IsFirstFileIsMetaDataFile = map != null;
            link.BinaryMerge = true;
            return link;
        }

        private static int GetHeightFromUrl(string videoUrl)
        {
            // For example, ".../vid/1280x720/abc.mp4" gives 720. A URL with no "/WxH/" path
            // segment gives 480.
            Match m = Regex.Match(videoUrl, @"/\d+x(?<height>\d+)/");
            return m.Success ? int.Parse(m.Groups["height"].Value) : 480;
        }
    }
}
