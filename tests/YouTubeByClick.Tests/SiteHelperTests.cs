using System;
using System.Linq;
using Configuration;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks;
using Parser.Tasks.Config;
using Xunit;

namespace YouTubeByClick.Tests
{
    /// <summary>
    /// The site helpers (TwitterWimgParser, SoundCloudParser, YouKuParser, ZapkolikParser) as the parsers reach them,
    /// and the Mixcloud, SoundCloud and Tudou parsers beside them.
    /// </summary>
    public class SiteHelperTests
    {
        private static ParseResult Parse(ParserManager manager, string link, Type parserType, TaskConfig config = null)
        {
            ParserBase parser = manager.GetParserForUrl(link, false);
            Assert.IsType(parserType, parser);
            // Without a config, video as mp4 at 720 is asked for.
            return parser.ParseUrl(new ParseConfig(link, config ?? new VideoTaskConfig(TestEnvironment.NewFolder(), "mp4", VideoQuality.Q720), 0));
        }

        private static ParseResult ParseAudio(ParserManager manager, string link, Type parserType)
        {
            return Parse(manager, link, parserType, new AudioTaskConfig(TestEnvironment.NewFolder(), "mp3", AudioQuality.Q128));
        }

        internal static string TwitterPost(string vmap)
        {
            // The title is full_text with its trailing t.co link cut off ("Launch day").
            // duration_millis 12000 gives a length of 12.
            return "<html><title>NASA on X</title><script>{\"full_text\":\"Launch day https://t.co/a\",\"duration_millis\":12000," +
                "\"binding_values\":{\"vmap\":{\"string_value\":\"" + vmap + "\"}}}</script></html>";
        }

        internal static string Vmap(string content)
        {
            return "<vmap:VMAP xmlns:vmap=\"http://www.iab.net/videosuite/vmap\" version=\"1.0\"><vmap:Extensions><vmap:Extension>" +
                "<tw:videoVariants xmlns:tw=\"http://twitter.com/schema/videoVMapV2.xsd\">" + content + "</tw:videoVariants></vmap:Extension></vmap:Extensions></vmap:VMAP>";
        }

        [Fact]
        public void TwitterPostWithVmapGivesItsVariantsOrItsMediaFile()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add("https://x.com/nasa/status/1790000000000000001", TwitterPost("https://video.twimg.com/amplify_video/vmap/1.vmap"));
                // Variant links are percent-encoded and get decoded. Each height is read from the
                // WxH part of the path (640x360 gives 360), and the listed order is kept.
                proxy.Add("https://video.twimg.com/amplify_video/vmap/1.vmap", Vmap(
                    "<tw:videoVariant url=\"https%3A%2F%2Fvideo.twimg.com%2Famplify_video%2F1%2Fvid%2F640x360%2Fa.mp4\" content_type=\"video/mp4\" bit_rate=\"832000\"/>" +
                    "<tw:videoVariant url=\"https%3A%2F%2Fvideo.twimg.com%2Famplify_video%2F1%2Fvid%2F1280x720%2Fb.mp4\" content_type=\"video/mp4\" bit_rate=\"2176000\"/>"));
                proxy.Add("https://x.com/nasa/status/1790000000000000002", TwitterPost("https://video.twimg.com/amplify_video/vmap/2.vmap"));
                // With no variants, the VAST MediaFile link is used, trimmed of the spaces around
                // it in the CDATA. 480x270 gives a height of 270.
                proxy.Add("https://video.twimg.com/amplify_video/vmap/2.vmap", "<vmap:VMAP xmlns:vmap=\"http://www.iab.net/videosuite/vmap\"><vmap:AdBreak><VAST><Ad><InLine><Creatives><Creative><Linear><MediaFiles>" +
                    "<MediaFile type=\"video/mp4\"><![CDATA[ https://video.twimg.com/amplify_video/2/vid/480x270/c.mp4 ]]></MediaFile></MediaFiles></Linear></Creative></Creatives></InLine></Ad></VAST></vmap:AdBreak></vmap:VMAP>");
                ParserManager manager = new ParserManager();

                // The ?s=20 query and the twitter.com host reach the same parser.
                VideoParseResult result = (VideoParseResult)Parse(manager, "https://x.com/nasa/status/1790000000000000001?s=20", typeof(TwitterParser));
                VideoParseResult plain = (VideoParseResult)Parse(manager, "https://twitter.com/nasa/status/1790000000000000002", typeof(TwitterParser));

                Assert.Equal("Launch day", result.Title);
                Assert.Equal(12, result.Length);
                Assert.Equal(new[] { "mp4:360:https://video.twimg.com/amplify_video/1/vid/640x360/a.mp4", "mp4:720:https://video.twimg.com/amplify_video/1/vid/1280x720/b.mp4" },
                    result.VideoLinks.Select(l => l.FormatInfo.Format + ":" + l.FormatInfo.Height + ":" + l.Url.Single()));
                Assert.Equal("https://video.twimg.com/amplify_video/2/vid/480x270/c.mp4", plain.VideoLinks.Single().Url.Single());
                Assert.Equal(270, plain.VideoLinks.Single().FormatInfo.Height);
            }
        }

        [Fact]
        public void TwitterPostWithHlsMasterPlaylistGivesOneLinkPerVariant()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add("https://x.com/nasa/status/1790000000000000003", TwitterPost("https://video.twimg.com/ext_tw_video/3/vmap/3.vmap"));
                proxy.Add("https://video.twimg.com/ext_tw_video/3/vmap/3.vmap", Vmap("<tw:videoVariant url=\"https%3A%2F%2Fvideo.twimg.com%2Fext_tw_video%2F3%2Fpu%2Fpl%2Fmaster.m3u8%3Ftag%3D12\" content_type=\"application/x-mpegURL\"/>"));
                // Each STREAM-INF gives one link, with its height from RESOLUTION. The audio
                // group's URI starts with "/", so it resolves against the host.
                proxy.Add("https://video.twimg.com/ext_tw_video/3/pu/pl/master.m3u8?tag=12", "#EXTM3U\n" +
                    "#EXT-X-MEDIA:NAME=\"Audio\",TYPE=AUDIO,GROUP-ID=\"audio-64000\",AUTOSELECT=YES,URI=\"/ext_tw_video/3/pu/pl/mp4a/64000/a.m3u8\"\n" +
                    "#EXT-X-STREAM-INF:BANDWIDTH=950000,RESOLUTION=640x360,CODECS=\"mp4a.40.2,avc1.4d001f\",AUDIO=\"audio-64000\"\n/ext_tw_video/3/pu/pl/640x360/v.m3u8\n" +
                    "#EXT-X-STREAM-INF:BANDWIDTH=2500000,RESOLUTION=1280x720,CODECS=\"mp4a.40.2,avc1.640020\",AUDIO=\"audio-64000\"\n/ext_tw_video/3/pu/pl/1280x720/v.m3u8\n");
                // Every media playlist under pu/pl gives the same segments. EXT-X-MAP's init file
                // comes first, which marks the first file as metadata.
                proxy.Add(req => req.Url.StartsWith("https://video.twimg.com/ext_tw_video/3/pu/pl/") && req.Url.EndsWith(".m3u8")
                    ? ProxyResponse.Text("#EXTM3U\n#EXT-X-MAP:URI=\"init.mp4\"\n#EXTINF:3.0,\ns1.m4s\n#EXTINF:2.0,\ns2.m4s\n#EXT-X-ENDLIST\n") : null);

                VideoParseResult result = (VideoParseResult)Parse(new ParserManager(), "https://x.com/nasa/status/1790000000000000003", typeof(TwitterParser));

                Assert.Equal(new[] { 360, 720 }, result.VideoLinks.Select(l => l.FormatInfo.Height));
                VideoLink link = result.VideoLinks[1];
                Assert.Equal("mp4", link.FormatInfo.Format);
                Assert.True(link.IsFirstFileIsMetaDataFile);
                // Segment names resolve against the folder of their own variant playlist.
                Assert.Equal(new[] { "init.mp4", "s1.m4s", "s2.m4s" }.Select(s => "https://video.twimg.com/ext_tw_video/3/pu/pl/1280x720/" + s), link.Url);
                Assert.Equal("m4a", link.Audio.FormatInfo.Format);
                // The audio playlist's segments resolve against mp4a/64000/, the folder of a.m3u8.
                Assert.Equal("https://video.twimg.com/ext_tw_video/3/pu/pl/mp4a/64000/init.mp4", link.Audio.Url[0]);
            }
        }

        [Fact]
        public void SoundCloudSetListsItsTracksAndATrackGivesItsMp3()
        {
            // The client id is read from the client_id field of the one asset script that is
            // served.
            const string clientId = "a1b2c3d4e5f6a7b8c9d0a1b2c3d4e5f6";
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add("https://soundcloud.com/artist/sets/best-of", "<html><title>Best of | Free Listening on SoundCloud</title><meta property=\"og:image\" content=\"https://i1.sndcdn.com/set.jpg\">" +
                    "<script crossorigin src=\"https://a-v2.sndcdn.com/assets/0-a.js\"></script><script crossorigin src=\"https://a-v2.sndcdn.com/assets/49-b.js\"></script>" +
                    "<script>window.__sc_hydration = [{\"hydratable\":\"playlist\",\"data\":{\"tracks\":[{\"id\":11,\"kind\":\"track\"},{\"id\":12,\"kind\":\"track\"}]}}];</script></html>");
                proxy.Add("https://a-v2.sndcdn.com/assets/49-b.js", "(function(){var e={client_id:\"" + clientId + "\",env:\"production\"};})();");
                // The ids are joined with an encoded comma, matched ignoring case. The API answers
                // in a different order (12, 11), yet the set keeps the page's order (One, Two).
                proxy.Add(req => req.Url.StartsWith("https://api-v2.soundcloud.com/tracks?ids=11%2c12&client_id=" + clientId, StringComparison.OrdinalIgnoreCase)
                    ? ProxyResponse.Text("[{\"id\":12,\"title\":\"Two\",\"permalink_url\":\"https://soundcloud.com/artist/two\",\"artwork_url\":\"https://i1.sndcdn.com/2.jpg\",\"user\":{\"username\":\"Artist\"}}," +
                        "{\"id\":11,\"title\":\"One\",\"permalink_url\":\"https://soundcloud.com/artist/one\",\"artwork_url\":\"https://i1.sndcdn.com/1.jpg\",\"user\":{\"username\":\"Artist\"}}]", "application/json") : null);
                proxy.Add("https://soundcloud.com/artist/one", "<html><title>One by Artist | Free Listening on SoundCloud</title></html>");
                // The permalink is url-encoded into resolve. The progressive transcoding is taken
                // over hls, and asking its url with the client id gives the mp3 link.
                proxy.Add(req => req.Url.StartsWith("https://api-v2.soundcloud.com/resolve?url=https%3a%2f%2fsoundcloud.com%2fartist%2fone&client_id=" + clientId, StringComparison.OrdinalIgnoreCase)
                    ? ProxyResponse.Text("{\"title\":\"One\",\"duration\":185000,\"artwork_url\":\"https://i1.sndcdn.com/1.jpg\",\"user\":{\"username\":\"Artist\"},\"media\":{\"transcodings\":[" +
                        "{\"url\":\"https://api-v2.soundcloud.com/media/11/stream/hls\",\"format\":{\"protocol\":\"hls\"}},{\"url\":\"https://api-v2.soundcloud.com/media/11/stream/progressive\",\"format\":{\"protocol\":\"progressive\"}}]}}", "application/json") : null);
                proxy.Add("https://api-v2.soundcloud.com/media/11/stream/progressive?client_id=" + clientId, "{\"url\":\"https://cf-media.sndcdn.com/one.128.mp3?Policy=p\"}", "application/json");
                ParserManager manager = new ParserManager();

                PlaylistParserResult set = (PlaylistParserResult)ParseAudio(manager, "https://soundcloud.com/artist/sets/best-of", typeof(SoundCloudSetParser));
                VideoParseResult track = (VideoParseResult)ParseAudio(manager, set.Videos[0].VideoUrl, typeof(SoundCloudParser));

                // " | Free Listening on SoundCloud" is cut from the page title.
                Assert.Equal("Best of", set.Title);
                Assert.Equal(new[] { "One|https://soundcloud.com/artist/one", "Two|https://soundcloud.com/artist/two" }, set.Videos.Select(v => v.Title + "|" + v.VideoUrl));
                Assert.Equal("https://cf-media.sndcdn.com/one.128.mp3?Policy=p", track.VideoLinks.Single().Url.Single());
                Assert.Equal("mp3", track.VideoLinks[0].FormatInfo.Format);
                Assert.Equal(128, track.VideoLinks[0].FormatInfo.AudioQuality);
                Assert.Equal("One", track.Title);
                Assert.Equal("Artist", track.Artist);
                // A duration of 185000 ms gives a length of 185.
                Assert.Equal(185, track.Length);
            }
        }

        [Fact]
        public void MixcloudShowGivesItsDecodedStreamAndAListItsShows()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                // The query is matched by the user and the show slug from the link's path. The
                // encoded streamInfo url must come out as the stream link checked below.
                proxy.Add(req => req.Url.StartsWith("https://www.mixcloud.com/graphql?query=") && req.Url.Contains("dj-user") && req.Url.Contains("summer-mix")
                    ? ProxyResponse.Text("{\"data\":{\"cloudcastLookup\":{\"audioLength\":3600,\"name\":\"Summer Mix\",\"picture\":{\"url\":\"https://thumbnailer.mixcloud.com/s.jpg\"}," +
                        "\"streamInfo\":{\"url\":\"ITItPyZtbmEnIDogID96JDosMDggMiF6My4kaydgI3s1a3ljYT86LCkjIGEgeSg=\"}}}}", "application/json") : null);
                proxy.Add("https://www.mixcloud.com/dj-user/uploads/", "<html><title>DJ User | Mixcloud</title>" +
                    "<span class=\"play\" m-url=\"/dj-user/summer-mix/\" m-title=\"Summer Mix\" m-thumbnail-url=\"https://thumbnailer.mixcloud.com/s.jpg\"></span></html>");
                ParserManager manager = new ParserManager();

                VideoParseResult show = (VideoParseResult)ParseAudio(manager, "https://www.mixcloud.com/dj-user/summer-mix/", typeof(MixcloudParser));
                PlaylistParserResult list = (PlaylistParserResult)ParseAudio(manager, "https://www.mixcloud.com/dj-user/uploads/", typeof(MixcloudPlaylistParser));

                Assert.Equal("https://stream.mixcloud.com/c/m4a/64/summer.m4a", show.VideoLinks.Single().Url.Single());
                Assert.Equal("m4a", show.VideoLinks[0].FormatInfo.Format);
                Assert.Equal(128, show.VideoLinks[0].FormatInfo.AudioQuality);
                Assert.Equal("Summer Mix", show.Title);
                Assert.Equal(3600, show.Length);
                Assert.Equal("DJ User", list.Title);
                // The author is the first segment of the list's path.
                Assert.Equal("dj-user", list.Author);
                Assert.Equal("https://www.mixcloud.com/dj-user/summer-mix/", list.Videos.Single().VideoUrl);
                // The list image is the thumbnail of its show.
                Assert.Equal("https://thumbnailer.mixcloud.com/s.jpg", list.Image);
            }
        }

        [Fact]
        public void TudouListGivesItsItemsAndATudouVideoItsYouKuStreams()
        {
            const string video = "https://video.tudou.com/v/XMzk5NjU4NzYyNA==.html";
            using (SiteProxy proxy = new SiteProxy())
            {
                // The list code from the path goes into codes= of the tvp request. The title is
                // cut at its first "_".
                proxy.Add("http://www.tudou.com/listplay/AbCdEfGh.html", "<html><title>Best clips_土豆_高清视频在线观看</title><script>var c = {lid: 123,pic: 'http://i.tudou.com/l.jpg'};</script></html>");
                // The JSONP wrapper is stripped. totalTime is in ms: 75000 gives "1:15". An item
                // without a title gets "track" and its 1-based position.
                proxy.Add("http://www.tudou.com/tvp/getMultiTvcCodeByAreaCode.action?jsoncallback=page_play_model_pListModelList__getTvp&type=2&codes=AbCdEfGh&app=2&areaCode=900000",
                    "page_play_model_pListModelList__getTvp([{\"itemCode\":\"k1\",\"totalTime\":75000,\"title\":\"Clip one\"},{\"totalTime\":5000,\"itemCode\":\"k2\"}])");
                proxy.Add(video, "<html><title>Cat_土豆视频</title></html>");
                // The ETag loses its quotes and is sent as utid.
                proxy.Add(req => req.Url == "https://log.mmstat.com/eg.js" ? new ProxyResponse { Headers = { ["ETag"] = "\"cnaValue\"" } } : null);
                // The id's "==" goes out as %3d%3d. The Referer must be the Tudou page.
                proxy.Add(req => req.Url.StartsWith("https://ups.youku.com/ups/get.json?vid=XMzk5NjU4NzYyNA%3d%3d&ccode=0532&client_ip=192.168.1.1&utid=cnaValue&", StringComparison.OrdinalIgnoreCase) && req.Headers["Referer"] == video
                    ? ProxyResponse.Text("{\"data\":{\"video\":{\"title\":\"Cat\",\"seconds\":\"61.50\",\"logo\":\"https://img.youku.com/1.jpg\",\"username\":\"u\"},\"stream\":[" +
                        "{\"stream_type\":\"mp4hd2v2\",\"height\":720,\"segs\":[{\"cdn_url\":\"https://cdn.youku.com/1.mp4\"},{\"cdn_url\":\"https://cdn.youku.com/2.mp4\"}]}," +
                        "{\"stream_type\":\"flvhd\",\"height\":360,\"segs\":[{\"cdn_url\":\"https://cdn.youku.com/3.flv\"}]}]}}", "application/json") : null);
                ParserManager manager = new ParserManager();

                PlaylistParserResult list = (PlaylistParserResult)Parse(manager, "http://www.tudou.com/listplay/AbCdEfGh.html", typeof(TudouListplayParser));
                VideoParseResult result = (VideoParseResult)Parse(manager, video, typeof(TudouInsideYouKuParser));

                Assert.Equal("Best clips", list.Title);
                Assert.Equal("http://i.tudou.com/l.jpg", list.Image);
                Assert.Equal(new[] { "Clip one|http://www.tudou.com/programs/view/k1|1:15", "track 2|http://www.tudou.com/programs/view/k2|0:05" },
                    list.Videos.Select(v => v.Title + "|" + v.VideoUrl + "|" + v.Duration));
                // The id is the part between /v/ and .html.
                Assert.Equal("XMzk5NjU4NzYyNA==", manager.GetParserForUrl(video, false).GetId(video));
                Assert.Equal("Cat", result.Title);
                // "61.50" seconds gives a length of 61.
                Assert.Equal(61, result.Length);
                // mp4hd2v2 gives mp4 and flvhd gives flv. The segments of one stream become one
                // link's files, in order.
                Assert.Equal(new[] { "mp4:720:https://cdn.youku.com/1.mp4 https://cdn.youku.com/2.mp4", "flv:360:https://cdn.youku.com/3.flv" },
                    result.VideoLinks.Select(l => l.FormatInfo.Format + ":" + l.FormatInfo.Height + ":" + string.Join(" ", l.Url)));
            }
        }

        [Fact]
        public void PageWithZapkolikFrameListsTheZapkolikVideo()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                // The embed frame and the link both carry 605916, yet the page gives a single
                // entry.
                proxy.Add("https://www.haber-sitesi.com/spor/gol", "<html><title>Spor haberleri</title><iframe src=\"https://www.zapkolik.com/api/embed/605916\" width=\"640\"></iframe>" +
                    "<a href=\"https://www.zapkolik.com/video/alexin-gol-605916\">Gol</a></html>");
                proxy.Add("https://www.zapkolik.com/video/alexin-gol-605916", "<html><head><meta property=\"og:title\" content=\"Alex&#39;in gol&#252;\" />" +
                    "<meta property=\"og:image\" content=\"https://img.zapkolik.com/605916.jpg\" /><meta property=\"video:duration\" content=\"75\" />" +
                    "<meta name=\"twitter:player:stream\" content=\"https://video.zapkolik.com/605916.mp4\"/><meta name=\"twitter:player:height\" content=\"720\" /></head></html>");
                ParserManager manager = new ParserManager();

                PlaylistParserResult page = (PlaylistParserResult)Parse(manager, "https://www.haber-sitesi.com/spor/gol", typeof(DefaultParser));
                PlaylistVideo item = page.Videos.Single();
                VideoParseResult result = (VideoParseResult)Parse(manager, item.VideoUrl, typeof(ZapkolikParser));

                Assert.Equal("Zapkolik", page.Source);
                // HTML entities in og:title are decoded. video:duration 75 gives "1:15". The entry
                // links to the video page, not to the embed.
                Assert.Equal(new[] { "Alex'in golü", "https://www.zapkolik.com/video/alexin-gol-605916", "1:15", "https://img.zapkolik.com/605916.jpg" }, new[] { item.Title, item.VideoUrl, item.Duration, item.Image });
                Assert.Equal("https://video.zapkolik.com/605916.mp4", result.VideoLinks.Single().Url.Single());
                Assert.Equal("mp4", result.VideoLinks[0].FormatInfo.Format);
                Assert.Equal(720, result.VideoLinks[0].FormatInfo.Height);
            }
        }
    }
}
