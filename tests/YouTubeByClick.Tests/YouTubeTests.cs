using System.Linq;
using AuthenticationManager;
using Configuration;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks.Config;
using Xunit;

namespace YouTubeByClick.Tests
{
    public class YouTubeTests
    {
        private const string Id = "dQw4w9WgXcQ";
        internal const string Watch = "https://www.youtube.com/watch?v=" + Id;
        private const string Player = "https://www.youtube.com/youtubei/v1/player?prettyPrint=false";
        private const string Media = "https://rr1---sn-a.googlevideo.com/videoplayback";

        internal static string WatchPage(string extra = "")
        {
            // The statement after the object checks that the player response is cut where the
            // object ends, not where the script ends.
            return "<html><script>var ytInitialPlayerResponse = {\"videoDetails\":{\"videoId\":\"" + Id + "\",\"title\":\"Test song\",\"lengthSeconds\":\"212\"}" + extra + "};var meta = 1;</script></html>";
        }

        private static string Format(int itag, string more = "")
        {
            // Every format says height 720, yet the tests expect 0 for the audio itags 140 and
            // 251. The height there comes from the itag, not from this field.
            return "{\"itag\":" + itag + ",\"url\":\"" + Media + "?itag=" + itag + more + "\",\"mimeType\":\"video/mp4; codecs=\\\"avc1\\\"\",\"height\":720}";
        }

        /// <summary>
        /// The watch page and the innertube player API answering with formats and caption tracks.
        /// </summary>
        private static SiteProxy YouTubeSite()
        {
            SiteProxy proxy = new SiteProxy();
            proxy.Add(Watch, WatchPage());
            // Two caption tracks, English then German; the subtitle test checks that this order is
            // kept.
            proxy.Add(Player, "{\"streamingData\":{\"adaptiveFormats\":[" + Format(136) + "," + Format(140) + "," + Format(251) + "]},\"captions\":{\"playerCaptionsTracklistRenderer\":{\"captionTracks\":["
                + "{\"baseUrl\":\"https://www.youtube.com/api/timedtext?v=" + Id + "&lang=en\",\"name\":{\"simpleText\":\"English\"},\"languageCode\":\"en\"},"
                + "{\"baseUrl\":\"https://www.youtube.com/api/timedtext?v=" + Id + "&lang=de\",\"name\":{\"simpleText\":\"German\"},\"languageCode\":\"de\"}]}}}", "application/json");
            return proxy;
        }

        private static VideoParseResult Parse(string url)
        {
            ParserBase parser = new ParserManager().GetParserForUrl(url, false);
            return (VideoParseResult)parser.ParseUrl(new ParseConfig(url, new VideoTaskConfig(TestEnvironment.NewFolder(), "mp4", VideoQuality.Q720), 0));
        }

        private static void AssertLink(VideoParseResult result, int itag, string format, int height, int audio, string url)
        {
            // Single fails the test if an itag is missing or appears twice.
            VideoLink link = result.VideoLinks.Single(l => l.Itag == itag);
            // An audio quality of -1 marks a video-only format; audio itags report height 0.
            Assert.Equal((format, height, audio), (link.FormatInfo.Format, link.FormatInfo.Height, link.FormatInfo.AudioQuality));
            Assert.Equal(url, link.Url[0]);
        }

        [Fact]
        public void WatchPage_GivesTheInnertubeFormatsWithTitleAndLength()
        {
            using (SiteProxy proxy = YouTubeSite())
            {
                VideoParseResult result = Parse(Watch);

                Assert.Equal(("Test song", 212, "YouTube"), (result.Title, result.Length, result.Source));
                Assert.Equal(3, result.VideoLinks.Count);
                AssertLink(result, 136, "mp4", 720, -1, Media + "?itag=136");
                AssertLink(result, 140, "m4a", 0, 128, Media + "?itag=140");
                AssertLink(result, 251, "webm", 0, 160, Media + "?itag=251");
                // The expected body has a space after the colon, so the request must keep that
                // JSON spacing.
                Assert.Contains(proxy.Requests, r => r.Method == "POST" && r.Url == Player && r.Body.Contains("\"videoId\": \"" + Id + "\""));
            }
        }

        [Fact]
        public void WatchPage_WithoutInnertube_TakesTheItagOnlyDashManifest()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                // No player response is registered, so formats can only come from this manifest.
                proxy.Add(Watch, WatchPage(",\"streamingData\":{\"dashManifestUrl\":\"https://manifest.googlevideo.com/api/manifest/dash/id/1\"}"));
                // The manifest gives no heights or codecs, so 1080 for 137 and 128 for 140 must be
                // derived from the id alone.
                proxy.Add("https://manifest.googlevideo.com/api/manifest/dash/id/1", "<MPD><Period><AdaptationSet>"
                    + "<Representation id=\"137\"><BaseURL>" + Media + "/itag/137/</BaseURL><SegmentList><Initialization sourceURL=\"sq/0\"/><SegmentURL media=\"sq/1\"/></SegmentList></Representation>"
                    + "<Representation id=\"140\"><BaseURL>" + Media + "/itag/140/</BaseURL><SegmentList><Initialization sourceURL=\"sq/0\"/></SegmentList></Representation>"
                    + "</AdaptationSet></Period></MPD>", "application/dash+xml");

                VideoParseResult result = Parse(Watch);

                Assert.Equal("Test song", result.Title);
                AssertLink(result, 137, "mp4", 1080, -1, Media + "/itag/137/sq/0");
                AssertLink(result, 140, "m4a", 0, 128, Media + "/itag/140/sq/0");
                // Representation 137 has an initialization segment and one media segment. That
                // makes two URLs: BaseURL plus "sq/0", then BaseURL plus "sq/1".
                Assert.Equal(2, result.VideoLinks.Single(l => l.Itag == 137).Url.Count);
            }
        }

        [Fact]
        public void WatchPage_NamingAPlayerScript_DeciphersNAndSignature()
        {
            const string script = "https://www.youtube.com/s/player/0a1b2c3d/player_ias.vflset/en_US/base.js";
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add(Watch, WatchPage().Replace("<script>", "<script>ytcfg.set({\"PLAYER_JS_URL\":\"\\/s\\/player\\/0a1b2c3d\\/player_ias.vflset\\/en_US\\/base.js\"});"));
                // Format 136 carries an n parameter in a plain url; 140 has only a signatureCipher
                // whose s, sp and url must be put together.
                proxy.Add(Player, "{\"streamingData\":{\"adaptiveFormats\":[" + Format(136, "&n=abcdef") + ",{\"itag\":140,\"signatureCipher\":\"s=0123456789&sp=sig&url="
                    + System.Uri.EscapeDataString(Media + "?itag=140&n=xyz") + "\"}]}}", "application/json");
                proxy.Add(script, "var _yt_player={};(function(g){var window=this;'use strict';\n"
                    + "var XP=\"reverse;split;join;push\".split(\";\");\n"
                    + "var Wq={Kl:function(a){a.reverse()},Zx:function(a,b){a.splice(0,b)},pH:function(a,b){var c=a[0];a[0]=a[b%a.length];a[b%a.length]=c}};\n"
                    + "Gz=function(a){a=a.split(\"\");Wq.Kl(a,75);Wq.Zx(a,2);Wq.pH(a,3);return a.join(\"\")};\n"
                    + "Hn=function(a){var b=a[XP[1]](\"\");if(typeof XP===\"undefined\")return a;b[XP[0]]();b[XP[3]](\"_\");return b[XP[2]](\"\")};\n"
                    + "var Yr=[Hn];\n"
                    + "g.Qx=function(a){var b;a.D&&(b=a.get(\"n\"))&&(b=Yr[0](b),a.set(\"n\",b))};\n"
                    + "g.Rs=function(a,b,c){c&&(c=Gz(decodeURIComponent(c)),a.set(b,encodeURIComponent(c)))};\n"
                    + "})(_yt_player);\n", "text/javascript");

                VideoParseResult result = Parse(Watch);

                AssertLink(result, 136, "mp4", 720, -1, Media + "?itag=136&n=fedcba_");
                AssertLink(result, 140, "m4a", 0, 128, Media + "?itag=140&n=zyx_&sig=46573210");
                // Both formats need the script, but it must be fetched only once.
                Assert.Single(proxy.Requests, r => r.Url == script);
            }
        }

        [Fact]
        public void SubtitleParser_ListsTheCaptionTracksOfAYouTubeResult()
        {
            using (SiteProxy proxy = YouTubeSite())
            {
                VideoParseResult video = Parse(Watch);

                // The caption data from the video result serves as the input URL; no task config
                // is needed.
                SubtitleParseResult result = (SubtitleParseResult)new SubtitleParser(new GoogleChromeAuthenticator("www.youtube.com")).ParseUrl(new ParseConfig(video.CaptionData, null, 0));

                Assert.Equal(Id, result.UrlID);
                Assert.Equal(new[] { "en English", "de German" }, result.Tracks.Select(t => t.LangCode + " " + t.Name));
                Assert.Equal("https://www.youtube.com/api/timedtext?v=" + Id + "&lang=de", result.Tracks[1].Url);
                // The German track must download from its own baseUrl.
                Assert.True(result.Tracks[1].ForceDownloadFromLink);
            }
        }

        private static void AddSearch(SiteProxy proxy)
        {
            string video1 = "{\"videoRenderer\":{\"videoId\":\"" + Id + "\",\"thumbnail\":{\"thumbnails\":[{\"url\":\"https://i.ytimg.com/vi/" + Id + "/default.jpg\"},{\"url\":\"https://i.ytimg.com/vi/" + Id + "/hq720.jpg\"}]},"
                + "\"title\":{\"runs\":[{\"text\":\"Test song\"}]},\"ownerText\":{\"runs\":[{\"text\":\"Singer\"}]},\"lengthText\":{\"simpleText\":\"3:32\"}}}";
            string video2 = "{\"videoRenderer\":{\"videoId\":\"abcdefghijk\",\"title\":{\"runs\":[{\"text\":\"Live show\"}]}}}";
            proxy.Add("https://www.youtube.com/results?search_query=test%20song", "<html><script>var ytInitialData = {\"contents\":{\"twoColumnSearchResultsRenderer\":{\"primaryContents\":{\"sectionListRenderer\":{\"contents\":[{\"itemSectionRenderer\":{\"contents\":["
                + video1 + ",{\"adSlotRenderer\":{}}," + video2 + "]}}]}}}}};</script></html>");
        }

        [Fact]
        public void SearchResultParser_ListsTheVideosOfYouTubesResults()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                AddSearch(proxy);
                ParserBase parser = new ParserManager().GetYouTubeSearchResultParser();

                PlaylistParserResult result = (PlaylistParserResult)parser.ParseUrl(new ParseConfig("test song", new VideoTaskConfig(TestEnvironment.NewFolder(), "mp4", VideoQuality.Q720), 0));

                Assert.True(parser.IsPlaylist("test song"));
                Assert.Equal("test song", result.Title);
                // Of the thumbnails, the last one (hq720) is taken as the image.
                Assert.Equal(new[] { "Test song|" + Watch + "|3:32|https://i.ytimg.com/vi/" + Id + "/hq720.jpg|Singer", "Live show|https://www.youtube.com/watch?v=abcdefghijk|||" },
                    result.Videos.Select(v => string.Join("|", v.Title, v.VideoUrl, v.Duration, v.Image, v.Author)));
            }
        }

        [Fact]
        public void AutomaticParser_DownloadsTheFirstSearchResult()
        {
            using (SiteProxy proxy = YouTubeSite())
            {
                AddSearch(proxy);
                proxy.Add("https://www.youtube.com/results?search_query=nothing", "<html><script>var ytInitialData = {\"contents\":{}};</script></html>");
                ParserBase parser = new ParserManager().GetAutomaticParser();

                VideoParseResult result = (VideoParseResult)parser.ParseUrl(new ParseConfig("test song", new VideoTaskConfig(TestEnvironment.NewFolder(), "mp4", VideoQuality.Q720), 0));

                // An empty result list gives VideoNotFound rather than an exception, even with a
                // null task config.
                Assert.Equal(AuthenticationNeededReason.VideoNotFound, parser.ParseUrl(new ParseConfig("nothing", null, 0)).Result);

                Assert.Equal(("Test song", Watch), (result.Title, result.Url));
                AssertLink(result, 140, "m4a", 0, 128, Media + "?itag=140");
                // Only the first search result is opened; the second video is never requested.
                Assert.DoesNotContain(proxy.Requests, r => r.Url.Contains("abcdefghijk"));
            }
        }

        [Fact]
        public void BreakPage_GivesItsMp4OrTheEmbeddedYouTubeVideo()
        {
            using (SiteProxy proxy = YouTubeSite())
            {
                // The title suffix after the first " | " is cut off.
                proxy.Add("https://www.break.com/video/funny-cat-1", "<html><title>Funny cat | Video | Break.com</title><meta property=\"og:image\" content=\"https://media.break.com/cat.jpg\"><script>{\"url\":\"https://media.break.com/cat.mp4\"}</script></html>");
                proxy.Add("https://www.break.com/video/sung-2", "<html><title>Sung | Break.com</title><iframe src=\"https://www.youtube.com/embed/" + Id + "?autoplay=1\"></iframe></html>");

                VideoParseResult cat = Parse("https://www.break.com/video/funny-cat-1");
                VideoParseResult song = Parse("https://www.break.com/video/sung-2");

                Assert.Equal(("Funny cat", "Break", "https://media.break.com/cat.jpg"), (cat.Title, cat.Source, cat.Image));
                // The page states no quality, so the direct mp4 gets itag 0, height 480 and audio
                // 128.
                AssertLink(cat, 0, "mp4", 480, 128, "https://media.break.com/cat.mp4");
                // A page with no mp4 but an embedded YouTube player is resolved through the
                // YouTube watch page, so title and source come from YouTube.
                Assert.Equal(("Test song", "YouTube"), (song.Title, song.Source));
                AssertLink(song, 136, "mp4", 720, -1, Media + "?itag=136");
            }
        }
    }
}
