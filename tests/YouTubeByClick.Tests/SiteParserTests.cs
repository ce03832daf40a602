using System;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Parser.Parsers;
using Parser.Parsers.Base;
using Xunit;

namespace YouTubeByClick.Tests
{
    public class SiteParserTests
    {
        /// <summary>
        /// Registered in the proxy under this exact string. The proxy matches whole addresses, so
        /// the parser must ask for the same one.
        /// </summary>
        public const string TiktokLink = "https://www.tiktok.com/@u/video/1";

        /// <summary>
        /// Holds only the fields the parser reads. The video's "height" is 1024 and its "width" is
        /// 576.
        /// </summary>
        public const string TiktokPage = "<html><script id=\"__UNIVERSAL_DATA_FOR_REHYDRATION__\" type=\"application/json\">" +
            "{\"__DEFAULT_SCOPE__\":{\"webapp.video-detail\":{\"itemInfo\":{\"itemStruct\":{\"desc\":\"Dance\",\"video\":{\"height\":1024,\"width\":576," +
            "\"cover\":\"https://p16.tiktokcdn.com/c.jpg\",\"duration\":15,\"downloadAddr\":\"https://v16.tiktokcdn.com/v.mp4\"}}}}}}</script></html>";

        /// <summary>
        /// Checks only the link's first address. An AudioQuality of -1 is what these tests expect
        /// for a stream with no sound.
        /// </summary>
        private static void AssertLink(VideoLink link, string url, string format, int height, int audioQuality)
        {
            Assert.Equal(url, link.Url[0]);
            Assert.Equal(format, link.FormatInfo.Format);
            Assert.Equal(height, link.FormatInfo.Height);
            Assert.Equal(audioQuality, link.FormatInfo.AudioQuality);
        }

        /// <summary>
        /// The Ixigua page carries its stream addresses base64-encoded, so the fixture encodes
        /// plain addresses the same way.
        /// </summary>
        private static string B64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void FacebookVideoGivesTheDashStreams()
        {
            // One video and one audio Representation. The audio/mp4 one should come out as m4a
            // with quality 128. The video one should take its height from FBQualityLabel: "720p"
            // gives 720.
            string mpd = "<MPD><Period><AdaptationSet><Representation mimeType=\"video/mp4\" FBQualityLabel=\"720p\"><BaseURL>https://video.fbcdn.net/v.mp4</BaseURL></Representation>" +
                "<Representation mimeType=\"audio/mp4\"><BaseURL>https://video.fbcdn.net/a.mp4</BaseURL></Representation></AdaptationSet></Period></MPD>";
            using (SiteProxy proxy = new SiteProxy())
            {
                // The manifest sits in the page as a JSON string, so it is serialized to escape
                // its quotes. " | Facebook" must be cut from the title.
                proxy.Add("https://www.facebook.com/watch/?v=123", "<html><title>Cat jumps | Facebook</title><meta property=\"og:image\" content=\"https://scontent.fbcdn.net/p.jpg\">" +
                    "<script>{\"video_duration\":42,\"dash_manifest\":" + JsonConvert.SerializeObject(mpd) + ",\"id\":\"123\"}</script></html>");

                VideoParseResult result = (VideoParseResult)ParserTests.Parse("https://www.facebook.com/watch/?v=123", typeof(FacebookParser));

                Assert.Equal("Cat jumps", result.Title);
                Assert.Equal(42, result.Length);
                Assert.Equal("https://scontent.fbcdn.net/p.jpg", result.Image);
                Assert.Equal(2, result.VideoLinks.Count);
                AssertLink(result.VideoLinks[0], "https://video.fbcdn.net/v.mp4", "mp4", 720, -1);
                AssertLink(result.VideoLinks[1], "https://video.fbcdn.net/a.mp4", "m4a", 0, 128);
            }
        }

        [Fact]
        public void TiktokVideoGivesItsDownloadAddress()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add(TiktokLink, TiktokPage);

                VideoParseResult result = (VideoParseResult)ParserTests.Parse(TiktokLink, typeof(TiktokParser));

                Assert.Equal("Dance", result.Title);
                Assert.Equal(15, result.Length);
                // The expected height, 576, is the page's width field, not its height field of
                // 1024.
                AssertLink(result.VideoLinks.Single(), "https://v16.tiktokcdn.com/v.mp4", "mp4", 576, 128);
                // The download from this CDN must carry the site root as Referrer.
                Assert.Equal("https://www.tiktok.com/", result.VideoLinks[0].Referrer);
            }
        }

        [Fact]
        public void InstagramStoryListsItsItemsFromTheReelsApi()
        {
            string link = "https://www.instagram.com/stories/ann/3001/";
            using (SiteProxy proxy = new SiteProxy())
            {
                // APP_ID and the user id come from the page. 77 becomes reel_ids and 936 becomes
                // the X-IG-App-ID header of the API call.
                proxy.Add(link, "<html><script>{\"APP_ID\":\"936\"}{\"user\":{\"id\":\"77\"}}</script></html>");
                // Of the video versions, the 1280 one (the higher) is expected. Of the image
                // candidates, the 320 one (the smaller) is expected.
                proxy.Add("https://www.instagram.com/api/v1/feed/reels_media/?media_id=3001&reel_ids=77", "{\"reels\":{\"77\":{\"user\":{\"full_name\":\"Ann\"}}},\"reels_media\":[{\"items\":[" +
                    "{\"image_versions2\":{\"candidates\":[{\"height\":1920,\"url\":\"https://scontent.cdninstagram.com/big.jpg\"},{\"height\":320,\"url\":\"https://scontent.cdninstagram.com/small.jpg\"}]}," +
                    "\"video_versions\":[{\"height\":640,\"url\":\"https://scontent.cdninstagram.com/low.mp4\"},{\"height\":1280,\"url\":\"https://scontent.cdninstagram.com/v.mp4\"}]}]}]}", "application/json");
                // The same parser instance is asked twice, so the cookie added between the calls
                // reaches the second one.
                ParserBase parser = new ParserManager().GetParserForUrl(link, false);
                // Not signed in (no csrftoken): the story asks for an account.
                Assert.Equal(AuthenticationManager.AuthenticationNeededReason.MustLogin, parser.ParseUrl(ParserTests.Config(link)).Result);
                // The session's csrftoken, as the authenticator would read it from the browser's cookies.
                parser.Authenticator.GetCookieContainer().Add(new Cookie("csrftoken", "tok", "/", "www.instagram.com"));

                PlaylistParserResult result = (PlaylistParserResult)parser.ParseUrl(ParserTests.Config(link));

                Assert.IsType<InstagramStoryParser>(parser);
                // The title is built from full_name: "Ann" gives "Anns story".
                Assert.Equal("Anns story", result.Title);
                Assert.Equal("Ann", result.Author);
                PlaylistVideo video = result.Videos.Single();
                // The item comes back as "address|(*)|title", which EmbeddedParser takes apart
                // below.
                Assert.Equal("https://scontent.cdninstagram.com/v.mp4|(*)|Anns story", video.VideoUrl);
                Assert.Equal("https://scontent.cdninstagram.com/small.jpg", video.Image);
                Assert.Contains(proxy.Requests, r => r.Url.Contains("/reels_media/") && r.Headers["X-CSRFToken"] == "tok" && r.Headers["X-IG-App-ID"] == "936");

                VideoParseResult item = (VideoParseResult)ParserTests.Parse(video.VideoUrl, typeof(EmbeddedParser));
                Assert.Equal("Anns story", item.Title);
                // The embedded item reports height 480 and audio 128, not the 1280 of the chosen
                // version.
                AssertLink(item.VideoLinks.Single(), "https://scontent.cdninstagram.com/v.mp4", "mp4", 480, 128);
            }
        }

        [Fact]
        public void BilibiliVideoAsksThePlayurlApiWhenThePageHasNoPlayinfo()
        {
            string link = "https://www.bilibili.com/video/BV1xx411c7mD/";
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add(link, "<html><title>Cats_bilibili</title><meta property=\"og:image\" content=\"https://i0.hdslb.com/c.jpg\"><script>{\"cid\":456}</script></html>");
                // The query is built from the bvid in the link and the cid 456 from the page. The
                // audio entry has two differing addresses, and baseUrl is the one expected.
                proxy.Add("https://api.bilibili.com/x/player/playurl?bvid=BV1xx411c7mD&cid=456&qn=0&fnval=16&fourk=1", "{\"data\":{\"timelength\":61000,\"dash\":{" +
                    "\"video\":[{\"height\":720,\"base_url\":\"https://upos-sz.bilivideo.com/v.m4s\",\"baseUrl\":\"https://upos-sz.bilivideo.com/v.m4s\",\"backup_url\":[]}]," +
                    "\"audio\":[{\"bandwidth\":132000,\"base_url\":\"https://cn.bilivideo.com:4483/a.m4s\",\"baseUrl\":\"https://upos-sz.bilivideo.com/a.m4s\",\"backup_url\":[]}]}}}", "application/json");

                VideoParseResult result = (VideoParseResult)ParserTests.Parse(link, typeof(BilibiliParser));

                Assert.Equal("Cats", result.Title);
                // timelength is in milliseconds: 61000 gives 61.
                Assert.Equal(61, result.Length);
                Assert.Equal("https://i0.hdslb.com/c.jpg", result.Image);
                AssertLink(result.VideoLinks[0], "https://upos-sz.bilivideo.com/v.m4s", "mp4", 720, -1);
                // Audio quality is bandwidth in thousands: 132000 gives 132.
                AssertLink(result.VideoLinks[1], "https://upos-sz.bilivideo.com/a.m4s", "m4a", 0, 132);
                // The page link must go along as Referrer.
                Assert.Equal(link, result.VideoLinks[1].Referrer);
            }
        }

        [Fact]
        public void BilibiliSeasonListsItsEpisodes()
        {
            string link = "https://www.bilibili.com/bangumi/play/ss123";
            using (SiteProxy proxy = new SiteProxy())
            {
                // The script after the JSON checks that only the object is taken from
                // __INITIAL_STATE__. The first cover has no scheme.
                proxy.Add(link, "<html><title>Show_bilibili</title><script>window.__INITIAL_STATE__={\"epList\":[{\"id\":11,\"cover\":\"//i0.hdslb.com/e1.jpg\",\"titleFormat\":\"Ep 1\",\"longTitle\":\"Start\"}," +
                    "{\"id\":12,\"cover\":\"https://i0.hdslb.com/e2.jpg\",\"titleFormat\":\"Ep 2\",\"longTitle\":\"End\"}]};(function(){})();</script></html>");

                PlaylistParserResult result = (PlaylistParserResult)ParserTests.Parse(link, typeof(BilibiliPlaylistParser));

                Assert.Equal("Show", result.Title);
                // Each title is titleFormat and longTitle joined by " - ".
                Assert.Equal(new[] { "Ep 1 - Start", "Ep 2 - End" }, result.Videos.Select(v => v.Title));
                // Episode id 11 gives .../bangumi/play/ep11/.
                Assert.Equal(new[] { "https://www.bilibili.com/bangumi/play/ep11/", "https://www.bilibili.com/bangumi/play/ep12/" }, result.Videos.Select(v => v.VideoUrl));
                // "//i0.hdslb.com/e1.jpg" gets "https:" in front.
                Assert.Equal("https://i0.hdslb.com/e1.jpg", result.Videos[0].Image);
            }
        }

        [Fact]
        public void IxiguaVideoDecodesItsPlainAndDashStreams()
        {
            string link = "https://www.ixigua.com/7012345678";
            using (SiteProxy proxy = new SiteProxy())
            {
                // "Cats - 西瓜视频" must give "Cats". The length comes from the video:duration meta.
                proxy.Add(link, "<html><title>Cats - 西瓜视频</title><meta property=\"og:image\" content=\"https://p3.pstatp.com/i.jpg\"><meta name=\"video:duration\" content=\"95\">" +
                    "<script>window._SSR_HYDRATED_DATA={\"anyVideo\":{\"gidInformation\":{\"packerData\":{\"video\":{\"videoResource\":{" +
                    "\"normal\":{\"video_list\":{\"video_1\":{\"vheight\":360,\"main_url\":\"" + B64("https://v3.ixigua.com/360.mp4") + "\"}}}," +
                    "\"dash\":{\"dynamic_video\":{\"dynamic_video_list\":[{\"vheight\":1080,\"main_url\":\"" + B64("https://v3.ixigua.com/1080.mp4") + "\"}]," +
                    "\"dynamic_audio_list\":[{\"bitrate\":128.4,\"main_url\":\"" + B64("https://v3.ixigua.com/a.m4a") + "\"}]}}}}}}}}</script></html>");

                VideoParseResult result = (VideoParseResult)ParserTests.Parse(link, typeof(IxiguaParser));

                Assert.Equal("Cats", result.Title);
                Assert.Equal(95, result.Length);
                Assert.Equal("https://p3.pstatp.com/i.jpg", result.Image);
                Assert.Equal(3, result.VideoLinks.Count);
                // The normal stream carries sound (128) and the dash video has none (-1). The dash
                // audio bitrate 128.4 becomes 129, rounded up rather than to the nearest.
                AssertLink(result.VideoLinks[0], "https://v3.ixigua.com/360.mp4", "mp4", 360, 128);
                AssertLink(result.VideoLinks[1], "https://v3.ixigua.com/1080.mp4", "mp4", 1080, -1);
                AssertLink(result.VideoLinks[2], "https://v3.ixigua.com/a.m4a", "m4a", 0, 129);
            }
        }
    }
}
