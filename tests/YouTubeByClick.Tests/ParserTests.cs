using System;
using System.IO;
using System.Linq;
using System.Net;
using Configuration;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks.Config;
using Xunit;

namespace YouTubeByClick.Tests
{
    public class ParserTests
    {
        public static ParseConfig Config(string link)
        {
            // Each parse gets a fresh folder, so files of one test never meet another's.
            return new ParseConfig(link, new VideoTaskConfig(TestEnvironment.NewFolder(), "mp4", VideoQuality.Q720), 0);
        }

        /// <summary>
        /// As the program does: the parser ParserManager picks for the link, which must be of the given type, then its ParseUrl.
        /// </summary>
        public static ParseResult Parse(string link, Type parserType)
        {
            ParserBase parser = new ParserManager().GetParserForUrl(link, false);
            Assert.IsType(parserType, parser);
            return parser.ParseUrl(Config(link));
        }

        [Fact]
        public void GetParserForUrlPrefersSitesThenDefaultParserThenFallback()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add("https://www.example.com/v", "<html><title>Cats - YouTube</title></html>");
                ParserManager manager = new ParserManager();

                // The order is: a site's own parser, then EmbeddedParser for a direct media file,
                // then DefaultParser for any other page.
                Assert.IsType<TiktokParser>(manager.GetParserForUrl(SiteParserTests.TiktokLink, false));
                Assert.IsType<EmbeddedParser>(manager.GetParserForUrl("https://cdn.example.com/a.mp4", false));
                Assert.IsType<DefaultParser>(manager.GetParserForUrl("https://www.example.com/page", false));
                // With the flag true, a page whose title ends in " - YouTube" goes to the YouTube
                // parser.
                Assert.IsType<Parser.Parsers.YouTubeParser.YouTubeParser>(manager.GetParserForUrl("https://www.example.com/v", true));
                // Text that is not a link gives null unless a fallback parser is passed. The
                // fallback then comes back as it is, while a real link still gets its own parser.
                Assert.Null(manager.GetParserForUrl("cats and dogs", false));
                Assert.Same(manager.GetAutomaticParser(), manager.GetParserForUrl("cats and dogs", manager.GetAutomaticParser(), false));
                Assert.IsType<DefaultParser>(manager.GetParserForUrl("https://www.example.com/page", manager.GetYouTubeSearchResultParser(), false));
                Assert.Same(manager.GetYouTubeSearchResultParser(), manager.GetParserForUrl("cats and dogs", manager.GetYouTubeSearchResultParser(), false));
            }
        }

        [Fact]
        public void DefaultParserListsIframeAndVideoSourceLinks()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add(SiteParserTests.TiktokLink, SiteParserTests.TiktokPage);
                proxy.Add("https://www.example.com/page", "<html><title>Cats</title><iframe src=\"https://www.tiktok.com/@u/video/1\"></iframe>" +
                    "<video poster=\"https://www.example.com/p.jpg\"><source src=\"https://cdn.example.com/v.mp4\" data-res=\"720\" type=\"video/mp4\"></video></html>");

                PlaylistParserResult result = (PlaylistParserResult)Parse("https://www.example.com/page", typeof(DefaultParser));

                Assert.Equal("Cats", result.Title);
                Assert.False(result.IsRealPlaylist);
                // An iframe of a supported site keeps that site's link. A video source becomes
                // "url|(*)|title", with "[720p] " from data-res put in front of the page title.
                Assert.Equal(new[] { SiteParserTests.TiktokLink, "https://cdn.example.com/v.mp4|(*)|[720p] Cats" }, result.Videos.Select(v => v.VideoUrl));
                Assert.Equal(new[] { "Dance", "[720p] Cats" }, result.Videos.Select(v => v.Title));
                // The iframe entry takes its title and length from the TikTok page itself.
                Assert.Equal("0:15", result.Videos[0].Duration);
                // The video's poster becomes the image of its entry.
                Assert.Equal("https://www.example.com/p.jpg", result.Videos[1].Image);
            }
        }

        [Fact]
        public void DefaultParserTurnsARedirectToASupportedSiteIntoThatSitesLink()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                // The redirect is followed. A final link of a supported site becomes the only
                // entry, titled with the site name.
                proxy.Redirect("https://www.example.com/go", SiteParserTests.TiktokLink);
                proxy.Add(SiteParserTests.TiktokLink, SiteParserTests.TiktokPage);

                PlaylistParserResult result = (PlaylistParserResult)Parse("https://www.example.com/go", typeof(DefaultParser));

                PlaylistVideo video = result.Videos.Single();
                Assert.Equal(SiteParserTests.TiktokLink, video.VideoUrl);
                Assert.Equal("tiktok", video.Title);
            }
        }

        [Fact]
        public void MissingOrUnreachablePagesEndInTheParsersEmptyResult()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                VideoParseResult facebook = (VideoParseResult)Parse("https://www.facebook.com/watch/?v=404", typeof(FacebookParser));
                // A missing page gives null links, yet Source is still set.
                Assert.Null(facebook.VideoLinks);
                Assert.Equal("Facebook", facebook.Source);
                Assert.Null(((VideoParseResult)Parse("https://www.ixigua.com/404", typeof(IxiguaParser))).VideoLinks);

                // Nothing listens on port 1, so every request fails to connect. The parsers must
                // still give their empty result rather than throw.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
                Assert.Null(((PlaylistParserResult)Parse("https://www.example.com/page", typeof(DefaultParser))).Videos);
                Assert.Null(((VideoParseResult)Parse(SiteParserTests.TiktokLink, typeof(TiktokParser))).VideoLinks);
            }
        }

        [Fact]
        public void EmbeddedMediaLinkIsItsOwnVideo()
        {
            // No request is made. The title comes from the host, the format from the extension,
            // and the height (480) and audio quality (128) are fixed.
            VideoParseResult result = (VideoParseResult)Parse("https://va.media.tumblr.com/tumblr_abc.mp4", typeof(EmbeddedParser));

            Assert.Equal("Tumblr", result.Title);
            Assert.Equal("https://va.media.tumblr.com/tumblr_abc.mp4", result.VideoLinks.Single().Url.Single());
            Assert.Equal("mp4", result.VideoLinks[0].FormatInfo.Format);
            Assert.Equal(480, result.VideoLinks[0].FormatInfo.Height);
            Assert.Equal(128, result.VideoLinks[0].FormatInfo.AudioQuality);
            // A picture keeps its own format, not a video's.
            Assert.Equal("jpg", ((VideoParseResult)Parse("https://66.media.tumblr.com/tumblr_abc.jpg", typeof(EmbeddedParser))).VideoLinks.Single().FormatInfo.Format);
        }

        [Fact]
        public void ConversionParserTakesALocalFile()
        {
            // The file is never created; only its path is read. The title drops the extension, the
            // format is lowercased ("AVI" gives "avi"), and the link gains "file:".
            string path = Path.Combine(TestEnvironment.NewFolder(), "Holiday clip.AVI");

            VideoParseResult result = (VideoParseResult)new ParserManager().GetConversionParser().ParseUrl(Config(path));

            Assert.Equal("Holiday clip", result.Title);
            Assert.Equal("file:" + path, result.VideoLinks.Single().Url.Single());
            Assert.Equal("avi", result.VideoLinks[0].FormatInfo.Format);
            Assert.Equal(480, result.VideoLinks[0].FormatInfo.Height);
            Assert.Equal(256, result.VideoLinks[0].FormatInfo.AudioQuality);
        }

        [Fact]
        public void RestoreParserListsTheSavedTasksLinks()
        {
            string path = Path.Combine(TestEnvironment.NewFolder(), "data.xml");
            // A task's link is its Url, or its ParseResult's Url when that is empty. The title is
            // the ParseResult's Title, or the link when there is none.
            File.WriteAllText(path, "<Tasks><VideoTask><Url>https://www.tiktok.com/@u/video/1</Url><Config><Dir>d</Dir></Config>" +
                "<ParseResult><Title>Dance</Title><Url>https://www.tiktok.com/@u/video/1</Url></ParseResult></VideoTask>" +
                "<AudioTask><Url></Url><ParseResult><Title>Song</Title><Url>https://www.bilibili.com/video/BV1/</Url></ParseResult></AudioTask>" +
                "<PlaylistTask><Url>https://www.bilibili.com/bangumi/play/ss1</Url></PlaylistTask></Tasks>");
            ParserBase parser = new ParserManager().GetRestoreParser();

            PlaylistParserResult result = (PlaylistParserResult)parser.ParseUrl(Config(path));

            Assert.True(parser.IsPlaylist(path));
            Assert.Equal(new[] { "https://www.tiktok.com/@u/video/1", "https://www.bilibili.com/video/BV1/", "https://www.bilibili.com/bangumi/play/ss1" }, result.Videos.Select(v => v.VideoUrl));
            Assert.Equal(new[] { "Dance", "Song", "https://www.bilibili.com/bangumi/play/ss1" }, result.Videos.Select(v => v.Title));
            // A missing file gives null Videos, not an exception.
            Assert.Null(((PlaylistParserResult)parser.ParseUrl(Config(path + ".missing"))).Videos);
        }
    }
}
