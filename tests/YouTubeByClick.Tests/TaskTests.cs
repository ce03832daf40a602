using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Configuration;
using Parser.Parsers;
using Parser.Tasks;
using Parser.Tasks.Config;
using Xunit;

namespace YouTubeByClick.Tests
{
    public class TaskTests
    {
        private const string Page = "https://www.videosite.com/watch/clips.html";
        /// <summary>
        /// Lazy, so ffmpeg runs once and every test compares against the same bytes.
        /// </summary>
        private static readonly Lazy<byte[]> Media = new Lazy<byte[]>(MakeMedia);

        /// <summary>
        /// A short mp4 (picture and sound) made once per run by ffmpeg.
        /// </summary>
        private static byte[] MakeMedia()
        {
            string file = Path.Combine(TestEnvironment.ConfigHome, "media.mp4");
            // Needs ffmpeg on PATH. -shortest ends both streams at 2 s, and -y overwrites a file
            // left by an earlier run.
            Process ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y -f lavfi -i testsrc=duration=2:size=640x480 -f lavfi -i sine=duration=2 -shortest -c:v mpeg4 -q:v 1 \"" + file + "\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();
            return File.ReadAllBytes(file);
        }

        private static SiteProxy ProxyWithPage(string page = Page)
        {
            SiteProxy proxy = new SiteProxy();
            // Two <video> tags under one title make a page of two items. Both addresses serve the
            // same bytes.
            proxy.Add(page, "<html><head><title>Two Clips</title></head><body>"
                + "<video><source src=\"https://cdn.videosite.com/one.mp4\" type=\"video/mp4\"></video>"
                + "<video><source src=\"https://cdn.videosite.com/two.mp4\" type=\"video/mp4\"></video></body></html>");
            proxy.Add("https://cdn.videosite.com/one.mp4", Media.Value, "video/mp4");
            proxy.Add("https://cdn.videosite.com/two.mp4", Media.Value, "video/mp4");
            return proxy;
        }

        /// <summary>
        /// Creates and queues a task for the link as the window does; the manager is given back.
        /// </summary>
        private static Task Queue(TasksManager manager, ParserManager parsers, string link, TaskConfig config)
        {
            Task task = manager.CreateTask(parsers.GetParserForUrl(link, false), link, config);
            manager.AddTaskToQueue(task);
            return task;
        }

        /// <summary>
        /// Subscribes before checking, so a manager that goes idle between the two steps is not
        /// missed. Returns false if the manager is not idle after 60 s.
        /// </summary>
        private static bool WaitIdle(TasksManager manager)
        {
            ManualResetEventSlim idle = new ManualResetEventSlim();
            manager.PropertyChanged += (sender, e) => { if (!manager.TaskInProgress()) idle.Set(); };
            if (!manager.TaskInProgress())
            {
                idle.Set();
            }
            return idle.Wait(TimeSpan.FromSeconds(60));
        }

        [Fact]
        public void PageAsVideoThenAsAudioGivesTwoMp4AndTwoMp3Files()
        {
            using (ProxyWithPage())
            {
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                string folder = TestEnvironment.NewFolder();

                // A page link becomes a PlaylistTask that adds one VideoTask per <video>, three
                // tasks in all.
                Task page = Queue(manager, parsers, Page, new VideoTaskConfig(folder, "mp4", VideoQuality.Q720));

                Assert.True(WaitIdle(manager));
                Assert.IsType<PlaylistTask>(page);
                Assert.Equal(3, manager.Tasks.Count);
                Assert.All(manager.Tasks, task => Assert.Equal(TaskStatus.Complete, task.TaskStatus));
                Assert.Equal(2, manager.Tasks.OfType<VideoTask>().Count());
                // Ordinal order puts "(" (0x28) before "." (0x2E), so "Two Clips(1).mp4" sorts
                // first.
                string[] files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray();
                // Both items share the page title, so the second one gets "(1)".
                Assert.Equal(new[] { "Two Clips(1).mp4", "Two Clips.mp4" }, files);
                Assert.All(files, file => Assert.Equal(Media.Value, File.ReadAllBytes(Path.Combine(folder, file))));

                // Same folder as before. The mp3 names do not clash with the mp4 files.
                Queue(manager, parsers, Page, new AudioTaskConfig(folder, "mp3", AudioQuality.Q128));

                Assert.True(WaitIdle(manager));
                Assert.Equal(2, manager.Tasks.OfType<AudioTask>().Count(task => task.TaskStatus == TaskStatus.Complete));
                string[] mp3 = Directory.GetFiles(folder, "*.mp3");
                Assert.Equal(2, mp3.Length);
                // Each mp3 must start with an ID3 tag.
                Assert.All(mp3, file => Assert.Equal("ID3", Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, 3)));
            }
        }

        [Fact]
        public void LinkTypedWithoutSchemeDownloadsThePageVideosOverHttp()
        {
            using (ProxyWithPage("http://www.videosite.com/watch/clips.html"))
            {
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                string folder = TestEnvironment.NewFolder();

                Queue(manager, parsers, "www.videosite.com/watch/clips.html", new VideoTaskConfig(folder, "mp4", VideoQuality.Q720));

                Assert.True(WaitIdle(manager));
                Assert.Equal(2, Directory.GetFiles(folder, "*.mp4").Length);
            }
        }

        [Fact]
        public void LocalFileIsConvertedAndKept()
        {
            string source = Path.Combine(TestEnvironment.NewFolder(), "clip.mp4");
            File.WriteAllBytes(source, Media.Value);
            string folder = TestEnvironment.NewFolder();
            TasksManager manager = new TasksManager(new ParserManager());

            // Converts a file already on disk, so no proxy is involved.
            Task task = manager.CreateConversionTask(source, new VideoTaskConfig(folder, "mkv", VideoQuality.Q480));
            manager.AddTaskToQueue(task);

            Assert.True(WaitIdle(manager));
            Assert.Equal(TaskStatus.Complete, task.TaskStatus);
            string converted = Assert.Single(Directory.GetFiles(folder));
            Assert.EndsWith(".mkv", converted);
            // 1A 45 DF A3 is the EBML header every Matroska (mkv) file opens with.
            Assert.Equal(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, File.ReadAllBytes(converted).Take(4).ToArray());
            // The source file must be left as it was.
            Assert.Equal(Media.Value, File.ReadAllBytes(source));
        }

        [Fact]
        public void ExampleWithNoConfigurationAnswerRefusesLocalFileButDownloadsPageLink()
        {
            string source = Path.Combine(TestEnvironment.NewFolder(), "clip.mp4");
            File.WriteAllBytes(source, Media.Value);
            string folder = TestEnvironment.NewFolder();
            // Console.Error is process-wide, so it is captured here and put back in finally.
            TextWriter error = Console.Error;
            StringWriter said = new StringWriter();
            Console.SetError(said);
            try
            {
                using (ProxyWithPage())
                {
                    // With no configuration answer the licence is NoConnection. Converting a local
                    // file then exits with 1 and writes nothing.
                    Assert.Equal(1, Download.Program.Main(new[] { source, folder, "wmv" }));
                    Assert.Equal(License.NoConnection, GlobalConfiguration.Instance.License);
                    Assert.Contains("Converting files of your computer needs the full version.", said.ToString());
                    Assert.Empty(Directory.GetFiles(folder));

                    // A page link still downloads in that state, with exit code 0.
                    Assert.Equal(0, Download.Program.Main(new[] { Page, folder, "mp4" }));
                    Assert.Equal(2, Directory.GetFiles(folder, "*.mp4").Length);
                }
            }
            finally
            {
                Console.SetError(error);
            }
        }

        [Fact]
        public void SavedConversionIsRestoredAsAConversion()
        {
            string source = Path.Combine(TestEnvironment.NewFolder(), "clip.avi");
            File.WriteAllBytes(source, Media.Value);
            string folder = TestEnvironment.NewFolder();
            ParserManager parsers = new ParserManager();
            // The task is only created, never queued. Creating it must be enough for the list to
            // be saved.
            new TasksManager(parsers).CreateConversionTask(source, new VideoTaskConfig(folder, "mkv", VideoQuality.Q480));

            TasksManager restored = new TasksManager(parsers);
            // With false, the saved tasks go straight into Tasks rather than into the pre-load
            // list.
            restored.LoadTasksFromXml(false);
            Task task = Assert.Single(restored.Tasks);
            restored.AddTaskToQueue(task);

            Assert.True(WaitIdle(restored));
            Assert.Equal(TaskStatus.Complete, task.TaskStatus);
            Assert.EndsWith(".mkv", Assert.Single(Directory.GetFiles(folder)));
        }

        [Fact]
        public void PausedDownloadResumesFromItsPartialFile()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                string link = "https://cdn.videosite.com/clip.mp4";
                proxy.Add(link, Media.Value, "video/mp4");
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                string folder = TestEnvironment.NewFolder();
                Task task = manager.CreateTask(parsers.GetParserForUrl(link, false), link, new VideoTaskConfig(folder, "mp4", VideoQuality.Q480));
                ManualResetEventSlim paused = new ManualResetEventSlim();
                ManualResetEventSlim complete = new ManualResetEventSlim();
                int progress = 0;
                // Pauses at the first Processing report only; the counter keeps later reports from
                // pausing again.
                task.ProgressChanged += (sender, e) => { if (e.ProgressState == ProgressState.Processing && Interlocked.Increment(ref progress) == 1) task.Pause(false); };
                task.OnPause += (sender, e) => paused.Set();
                task.Complete += (sender, e) => complete.Set();

                manager.AddTaskToQueue(task);

                Assert.True(paused.Wait(TimeSpan.FromSeconds(30)));
                // A paused task must free its slot.
                Assert.False(manager.TaskInProgress());
                long partial = new FileInfo(Assert.Single(Directory.GetFiles(folder))).Length;
                // The partial file must hold some, but not all, of the bytes.
                Assert.InRange(partial, 1, Media.Value.Length - 1);

                task.Resume();

                Assert.True(complete.Wait(TimeSpan.FromSeconds(30)));
                // A link without a title is saved as Video.mp4. Only one file remains, so the
                // partial file became the final one.
                Assert.Equal(Media.Value, File.ReadAllBytes(Path.Combine(folder, "Video.mp4")));
                Assert.Single(Directory.GetFiles(folder));
                // Resuming asks only for the missing tail: with 1000 bytes on disk, "bytes=1000-".
                Assert.Contains(proxy.Requests, request => request.Url == link && request.Headers.ContainsKey("Range") && request.Headers["Range"] == "bytes=" + partial + "-");
            }
        }

        [Fact]
        public void PausingAndResumingADownloadThatWaitsForItsSlotKeepsTheQueueGoing()
        {
            int queueSize = ConfigurationManager.Instance.QueueSize;
            try
            {
                using (SiteProxy proxy = new SiteProxy())
                {
                    ManualResetEventSlim gate = new ManualResetEventSlim();
                    // Holds slow.mp4 until the gate opens (at most 30 s), keeping the only slot
                    // busy. Any other address falls through to the next answer.
                    proxy.Add(request => request.Url == "https://cdn.videosite.com/slow.mp4" && gate.Wait(TimeSpan.FromSeconds(30)) ? new ProxyResponse { Body = Media.Value, ContentType = "video/mp4" } : null);
                    proxy.Add("https://cdn.videosite.com/two.mp4", Media.Value, "video/mp4");
                    // With one slot, the second task waits behind slow.mp4.
                    ConfigurationManager.Instance.QueueSize = 1;
                    ParserManager parsers = new ParserManager();
                    TasksManager manager = new TasksManager(parsers);
                    string folder = TestEnvironment.NewFolder();
                    Queue(manager, parsers, "https://cdn.videosite.com/slow.mp4", new VideoTaskConfig(folder, "mp4", VideoQuality.Q360));
                    Task waiting = Queue(manager, parsers, "https://cdn.videosite.com/two.mp4", new VideoTaskConfig(folder, "mp4", VideoQuality.Q360));
                    // The waiting task shows Downloading before it has the slot. The spin and the
                    // sleep give it time to get there before a third task queues behind it.
                    SpinWait.SpinUntil(() => waiting.TaskStatus == TaskStatus.Downloading, TimeSpan.FromSeconds(30));
                    Thread.Sleep(300);
                    Queue(manager, parsers, "https://cdn.videosite.com/two.mp4", new VideoTaskConfig(folder, "mp4", VideoQuality.Q360));

                    // Pausing and resuming a task without a slot must keep it queued, so all three
                    // still complete once the gate opens.
                    waiting.Pause(false);
                    waiting.Resume();
                    gate.Set();

                    Assert.True(WaitIdle(manager));
                    Assert.All(manager.Tasks, task => Assert.Equal(TaskStatus.Complete, task.TaskStatus));
                    // slow.mp4 plus two.mp4 twice give three distinct files.
                    Assert.Equal(3, Directory.GetFiles(folder).Length);
                }
            }
            finally
            {
                // QueueSize is shared configuration, so it is restored even when the test fails.
                ConfigurationManager.Instance.QueueSize = queueSize;
            }
        }

        /// <summary>
        /// The list is saved (as any task's event saves it) once the partial file is reserved; the download is then
        /// paused mid-way and the program closes with no later save. The next start closes at once, with the
        /// restore bar unanswered; the start after that restores the download from the bar.
        /// </summary>
        [Fact]
        public void RestoredDownloadGoesOnFromItsPartialFile()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                string link = "https://cdn.videosite.com/restored.mp4";
                proxy.Add(link, Media.Value, "video/mp4");
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                string folder = TestEnvironment.NewFolder();
                Task task = manager.CreateTask(parsers.GetParserForUrl(link, false), link, new VideoTaskConfig(folder, "mp4", VideoQuality.Q480));
                ManualResetEventSlim paused = new ManualResetEventSlim();
                int starts = 0;
                task.ProgressChanged += (sender, e) =>
                {
                    // Saves the list only at the second Starting report.
                    if (e.ProgressState == ProgressState.Starting && Interlocked.Increment(ref starts) == 2) manager.SaveAllTasks();
                    // IsPaused keeps later Processing reports from pausing again.
                    if (e.ProgressState == ProgressState.Processing && !task.IsPaused) task.Pause(false);
                };
                task.OnPause += (sender, e) => paused.Set();
                manager.AddTaskToQueue(task);
                Assert.True(paused.Wait(TimeSpan.FromSeconds(30)));
                long partial = new FileInfo(Assert.Single(Directory.GetFiles(folder))).Length;

                TasksManager closedAtOnce = new TasksManager(parsers);
                closedAtOnce.LoadTasksFromXml(true);
                // Saving with false, like a close with the bar unanswered, leaves the download
                // there for the next start.
                closedAtOnce.SaveAllTasks(false);

                TasksManager restored = new TasksManager(parsers);
                restored.LoadTasksFromXml(true);
                // The one saved download is brought in from the pre-load list and queued.
                restored.AddTaskToQueue(Assert.Single(restored.LoadTaskFromPreLoad()));

                Assert.True(WaitIdle(restored));
                Assert.Equal(TaskStatus.Complete, restored.Tasks[0].TaskStatus);
                Assert.Equal(Media.Value, File.ReadAllBytes(Path.Combine(folder, "Video.mp4")));
                // The restored task must ask only for the bytes missing from its partial file.
                Assert.Contains(proxy.Requests, request => request.Url == link && request.Headers.ContainsKey("Range") && request.Headers["Range"] == "bytes=" + partial + "-");
            }
        }

        [Fact]
        public void YouKuStreamOfTwoWholeFileSegmentsGivesBothSegments()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                string link = "https://v.youku.com/v_show/id_XMTIzNDU2.html";
                proxy.Add(link, "<html><title>Cat—优酷网</title></html>");
                // Answers eg.js with a quoted ETag and no body.
                proxy.Add(request => request.Url == "https://log.mmstat.com/eg.js" ? new ProxyResponse { Headers = { ["ETag"] = "\"cna\"" } } : null);
                // Matched by prefix, since the parser builds the rest of the query.
                proxy.Add(request => request.Url.StartsWith("https://ups.youku.com/ups/get.json?vid=XMTIzNDU2&") ? ProxyResponse.Text("{\"data\":{\"video\":{\"title\":\"Cat\",\"seconds\":\"4\",\"logo\":\"\",\"username\":\"u\"},"
                    + "\"stream\":[{\"stream_type\":\"mp4hd\",\"height\":480,\"segs\":[{\"cdn_url\":\"https://cdn.youku.com/1.mp4\"},{\"cdn_url\":\"https://cdn.youku.com/2.mp4\"}]}]}}", "application/json") : null);
                proxy.Add("https://cdn.youku.com/1.mp4", Media.Value, "video/mp4");
                // Each segment is a whole 2-second file.
                proxy.Add("https://cdn.youku.com/2.mp4", Media.Value, "video/mp4");
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                string folder = TestEnvironment.NewFolder();

                Task task = Queue(manager, parsers, link, new VideoTaskConfig(folder, "mp4", VideoQuality.Q480));

                Assert.True(WaitIdle(manager));
                Assert.Equal(TaskStatus.Complete, task.TaskStatus);
                // Two 2 s segments joined give one file of about 4 s. The range allows for
                // container rounding.
                Assert.InRange(Duration(Assert.Single(Directory.GetFiles(folder))), 3.9, 4.1);
            }
        }

        [Fact]
        public void TwitterHlsOfTsSegmentsIsJoinedAndConvertedToMp4()
        {
            string hls = TestEnvironment.NewFolder();
            File.WriteAllBytes(Path.Combine(hls, "media.mp4"), Media.Value);
            // 1-second segments, with a keyframe every 25 frames (testsrc's default 25 fps), so
            // the 2 s clip splits into several .ts files.
            Process.Start(new ProcessStartInfo("ffmpeg", "-v error -i media.mp4 -c:v libx264 -g 25 -c:a aac -f hls -hls_time 1 -hls_list_size 0 -hls_segment_filename s%d.ts v.m3u8") { UseShellExecute = false, WorkingDirectory = hls }).WaitForExit();
            using (SiteProxy proxy = new SiteProxy())
            {
                string pl = "https://video.twimg.com/ext_tw_video/4/pu/pl/";
                proxy.Add("https://x.com/nasa/status/1790000000000000004", SiteHelperTests.TwitterPost("https://video.twimg.com/ext_tw_video/4/vmap/4.vmap"));
                proxy.Add("https://video.twimg.com/ext_tw_video/4/vmap/4.vmap", SiteHelperTests.Vmap("<tw:videoVariant url=\"" + Uri.EscapeDataString(pl + "master.m3u8") + "\" content_type=\"application/x-mpegURL\"/>"));
                proxy.Add(pl + "master.m3u8", "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=950000,RESOLUTION=640x480\n640x480/v.m3u8\n");
                proxy.Add(pl + "640x480/v.m3u8", File.ReadAllText(Path.Combine(hls, "v.m3u8")));
                // pl.Length + 8 skips "640x480/", so .../640x480/s1.ts reads s1.ts from the
                // folder.
                proxy.Add(request => request.Url.StartsWith(pl + "640x480/s") ? new ProxyResponse { Body = File.ReadAllBytes(Path.Combine(hls, request.Url.Substring(pl.Length + 8))), ContentType = "video/mp2t" } : null);
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                string folder = TestEnvironment.NewFolder();

                Task task = Queue(manager, parsers, "https://x.com/nasa/status/1790000000000000004", new VideoTaskConfig(folder, "mp4", VideoQuality.Q480));

                Assert.True(WaitIdle(manager));
                Assert.Equal(TaskStatus.Complete, task.TaskStatus);
                // A request for s1.ts shows that more than the first segment was fetched.
                Assert.Contains(proxy.Requests, request => request.Url == pl + "640x480/s1.ts");
                string file = Assert.Single(Directory.GetFiles(folder));
                // An MP4 has "ftyp" at bytes 4 to 7.
                Assert.Equal("ftyp", Encoding.ASCII.GetString(File.ReadAllBytes(file), 4, 4));
                Assert.InRange(Duration(file), 1.9, 2.1);
            }
        }

        [Fact]
        public void DashOnlyYouTubeVideoIsDownloadedWithItsAudio()
        {
            const string media = "https://rr1---sn-a.googlevideo.com/videoplayback/itag/";
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add(YouTubeTests.Watch, YouTubeTests.WatchPage(",\"streamingData\":{\"dashManifestUrl\":\"https://manifest.googlevideo.com/api/manifest/dash/id/1\"}"));
                // The video in two segments (its first checked with HEAD), an audio stream without segments and one with.
                proxy.Add("https://manifest.googlevideo.com/api/manifest/dash/id/1", "<MPD><Period><AdaptationSet>"
                    + "<Representation id=\"137\"><BaseURL>" + media + "137/</BaseURL><SegmentList><Initialization sourceURL=\"sq/0\"/><SegmentURL media=\"sq/1\"/></SegmentList></Representation>"
                    + "<Representation id=\"139\"><BaseURL>" + media + "139/</BaseURL></Representation>"
                    + "<Representation id=\"140\"><BaseURL>" + media + "140/</BaseURL><SegmentList><Initialization sourceURL=\"sq/0\"/></SegmentList></Representation>"
                    + "</AdaptationSet></Period></MPD>", "application/dash+xml");
                // The first half goes in sq/0 and the rest in sq/1, so joined they make the whole
                // media.
                int half = Media.Value.Length / 2;
                proxy.Add(media + "137/sq/0", Media.Value.Take(half).ToArray(), "video/mp4");
                proxy.Add(media + "137/sq/1", Media.Value.Skip(half).ToArray(), "video/mp4");
                proxy.Add(media + "140/sq/0", Media.Value, "audio/mp4");
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                string folder = TestEnvironment.NewFolder();

                Task task = Queue(manager, parsers, YouTubeTests.Watch, new VideoTaskConfig(folder, "mp4", VideoQuality.Q720));

                Assert.True(WaitIdle(manager));
                Assert.Equal(TaskStatus.Complete, task.TaskStatus);
                Assert.Contains(proxy.Requests, request => request.Method == "HEAD" && request.Url == media + "137/sq/0");
                // A single file must result, with the video and its audio merged into it.
                Assert.Equal("Test song.mp4", Path.GetFileName(Assert.Single(Directory.GetFiles(folder))));
            }
        }

        /// <summary>
        /// The length in seconds ffprobe reads of a media file.
        /// </summary>
        private static double Duration(string file)
        {
            Process ffprobe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string duration = ffprobe.StandardOutput.ReadToEnd();
            ffprobe.WaitForExit();
            // Parsed with the invariant culture because ffprobe writes '.' as the decimal point on
            // any locale.
            return double.Parse(duration, System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void SavedUnfinishedTasksComeBackInANewManager()
        {
            ParserManager parsers = new ParserManager();
            TasksManager manager = new TasksManager(parsers);
            string folder = TestEnvironment.NewFolder();
            // Neither task is queued, so SaveAllTasks writes both unfinished.
            manager.CreateTask(parsers.GetParserForUrl(Page, false), Page, new AudioTaskConfig(folder, "m4a", AudioQuality.Q192));
            manager.CreateTask(parsers.GetParserForUrl("https://cdn.videosite.com/one.mp4", false), "https://cdn.videosite.com/one.mp4", new VideoTaskConfig(folder, "mkv", VideoQuality.Q1080));
            manager.SaveAllTasks();

            TasksManager restored = new TasksManager(parsers);
            restored.LoadTasksFromXml(true);
            // Loading with true only pre-loads, so two tasks wait to be brought in.
            Assert.Equal(2, restored.PreLoadCount);
            Task[] tasks = restored.LoadTaskFromPreLoad().ToArray();

            // Tasks brought in keep their creation order and become the manager's tasks.
            Assert.Equal(tasks, restored.Tasks);
            // The page link comes back as a playlist and the file link as a video, each with its
            // own config.
            PlaylistTask playlist = Assert.IsType<PlaylistTask>(tasks[0]);
            AudioTaskConfig audio = Assert.IsType<AudioTaskConfig>(playlist.Config);
            Assert.Equal(new object[] { Page, folder, "m4a", AudioQuality.Q192 }, new object[] { playlist.Url, audio.Dir, audio.Format, audio.AudioQuality });
            VideoTask video = Assert.IsType<VideoTask>(tasks[1]);
            VideoTaskConfig config = Assert.IsType<VideoTaskConfig>(video.Config);
            Assert.Equal(new object[] { "https://cdn.videosite.com/one.mp4", folder, "mkv", VideoQuality.Q1080 }, new object[] { video.Url, config.Dir, config.Format, config.VideoQuality });
        }

        [Fact]
        public void CompletedDownloadLandsInHistory()
        {
            using (ProxyWithPage())
            {
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                // "|(*)|" joins the address and the title the history should show.
                string link = "https://cdn.videosite.com/two.mp4|(*)|History Clip";

                Queue(manager, parsers, link, new VideoTaskConfig(TestEnvironment.NewFolder(), "mp4", VideoQuality.Q360));

                Assert.True(WaitIdle(manager));
                string history = File.ReadAllText(History.History.Instance.HistoryPath);
                Assert.Contains("History Clip", history);
                // Q360 is written as 360p.
                Assert.Contains("360p", history);
            }
        }

        [Fact]
        public void InTrialTheThirdCompletedDownloadEndsTheTrial()
        {
            License licence = GlobalConfiguration.Instance.License;
            try
            {
                using (ProxyWithPage())
                {
                    // The licence, DefaultBB and the saved configuration are process-wide, so all
                    // are put back in finally.
                    GlobalConfiguration.Instance.License = License.Trial;
                    ParserManager parsers = new ParserManager();
                    TasksManager manager = new TasksManager(parsers);
                    string folder = TestEnvironment.NewFolder();

                    Queue(manager, parsers, "https://cdn.videosite.com/one.mp4", new VideoTaskConfig(folder, "mp4", VideoQuality.Q360));
                    Queue(manager, parsers, "https://cdn.videosite.com/two.mp4", new VideoTaskConfig(folder, "mp4", VideoQuality.Q360));
                    Assert.True(WaitIdle(manager));
                    Assert.Equal(License.Trial, GlobalConfiguration.Instance.License);
                    Assert.False(ConfigurationManager.Instance.DefaultBB);

                    // The third completed download in trial ends the trial, but its file is still
                    // written.
                    Queue(manager, parsers, "https://cdn.videosite.com/one.mp4", new VideoTaskConfig(folder, "mp4", VideoQuality.Q360));
                    Assert.True(WaitIdle(manager));
                    Assert.Equal(License.TrialEnded, GlobalConfiguration.Instance.License);
                    Assert.True(ConfigurationManager.Instance.DefaultBB);
                    Assert.Equal(3, Directory.GetFiles(folder).Length);
                }
            }
            finally
            {
                GlobalConfiguration.Instance.License = licence;
                ConfigurationManager.Instance.DefaultBB = false;
                ConfigurationManager.Instance.Save();
            }
        }

        [Fact]
        public void SubtitleTaskSavesTimedTextAsSrt()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                // The track address is built from the video id and the track's language, not from
                // the list address given below. "&amp;amp;" is "&amp;" after XML parsing and
                // becomes "&" after a second decoding.
                proxy.Add("https://www.youtube.com/api/timedtext?v=abc&name=&lang=en&type=track", "<?xml version=\"1.0\"?><transcript>"
                    + "<text start=\"0\" dur=\"1.5\">Hello</text><text start=\"1.5\" dur=\"2.25\">Tom &amp;amp; Jerry</text></transcript>", "text/xml");
                string file = Path.Combine(TestEnvironment.NewFolder(), "Clip");
                ProgressState state = ProgressState.None;
                SubtitleTask subtitles = new SubtitleTask(new SubtitleTrack("1", "", "en", "English", "", ""), "abc", file, "https://www.youtube.com/api/timedtext?v=abc&asrs=1&type=list&tlangs=1");
                subtitles.OnComplete += (sender, e) => state = e.ProgressState;

                subtitles.Download();

                Assert.Equal(ProgressState.Complete, state);
                // start 1.5 with dur 2.25 gives 00:00:01,500 --> 00:00:03,750. The file gets
                // "(en).srt". Line endings are normalised so the check holds on any platform.
                Assert.Equal("1\n00:00:00,000 --> 00:00:01,500\nHello\n\n2\n00:00:01,500 --> 00:00:03,750\nTom & Jerry\n\n", File.ReadAllText(file + "(en).srt").Replace("\r\n", "\n"));
            }
        }

        [Fact]
        public void LinkAnswering404EndsInError()
        {
            // No answers are registered, so every address gets 404.
            using (new SiteProxy())
            {
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                string folder = TestEnvironment.NewFolder();
                Task task = manager.CreateTask(parsers.GetParserForUrl("https://cdn.videosite.com/gone.mp4", false), "https://cdn.videosite.com/gone.mp4", new VideoTaskConfig(folder, "mp4", VideoQuality.Q360));
                TaskErrors error = TaskErrors.None;
                ManualResetEventSlim failed = new ManualResetEventSlim();
                task.Error += (sender, e) => { error = e.Error; failed.Set(); };

                manager.AddTaskToQueue(task);

                Assert.True(failed.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(TaskErrors.DownloadFailed, error);
                Assert.Equal(TaskStatus.Failed, task.TaskStatus);
                Assert.False(manager.TaskInProgress());
                // The partial file may be removed after the Error event fires, hence the wait.
                Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(folder).Length == 0, TimeSpan.FromSeconds(5)), "the partial file is left");
            }
        }

        [Fact]
        public void PagesWithoutMediaLinkingToEachOtherEndWithoutCrawling()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                string hours = "https://www.harbour-office.test/hours", contact = "https://www.harbour-office.test/contact";
                proxy.Add(hours, "<html><title>Hours</title><body>Open 9 to 5. <a href=\"" + contact + "\">Contact</a></body></html>");
                proxy.Add(contact, "<html><title>Contact</title><body>Call us. <a href=\"" + hours + "\">Hours</a></body></html>");
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                string folder = TestEnvironment.NewFolder();

                Queue(manager, parsers, hours, new VideoTaskConfig(folder, "mp4", VideoQuality.Q360));

                Assert.True(WaitIdle(manager));
                Assert.Empty(Directory.GetFiles(folder));
                // Each page must be fetched only once: links between pages without media are not
                // followed.
                Assert.All(proxy.Requests.GroupBy(request => request.Url), page => Assert.Single(page));
            }
        }

        [Fact]
        public void NameWithNoSearchResultEndsInErrorWithoutAskingForAnAccount()
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add("https://www.youtube.com/results?search_query=nothing", "<html><script>var ytInitialData = {\"contents\":{}};</script></html>");
                TasksManager manager = new TasksManager(new ParserManager());
                Task task = manager.CreateDownloadByNameTask("nothing", new VideoTaskConfig(TestEnvironment.NewFolder(), "mp4", VideoQuality.Q360));
                TaskErrors error = TaskErrors.None;
                bool asked = false;
                ManualResetEventSlim failed = new ManualResetEventSlim();
                task.AuthenticationNeeded += (sender, e) => asked = true;
                task.Error += (sender, e) => { error = e.Error; failed.Set(); };

                manager.AddTaskToQueue(task);

                Assert.True(failed.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(TaskErrors.ParseFailed, error);
                // No search result is a parse failure, never a request for an account.
                Assert.False(asked);
            }
        }

        /// <summary>
        /// A page titled "Sign in" on an unknown site gives IncorrectCredentials, with the host as
        /// source. The Facebook pages give ContentNotAvailable with or without the log-in text.
        /// </summary>
        [Theory]
        [InlineData("https://members.videosite.com/clip", "<html><head><title>Sign in</title></head><body></body></html>", AuthenticationManager.AuthenticationNeededReason.IncorrectCredentials, "members.videosite.com")]
        [InlineData("https://www.facebook.com/watch/?v=123", "<html><title>Facebook</title><body><div>You must log in to continue.</div></body></html>", AuthenticationManager.AuthenticationNeededReason.ContentNotAvailable, "Facebook")]
        [InlineData("https://www.facebook.com/watch/?v=124", "<html><title>Facebook</title><body><div>Clip</div></body></html>", AuthenticationManager.AuthenticationNeededReason.ContentNotAvailable, "Facebook")]
        public void PageAskingForAnAccountRaisesAuthenticationNeeded(string link, string page, AuthenticationManager.AuthenticationNeededReason reason, string source)
        {
            using (SiteProxy proxy = new SiteProxy())
            {
                proxy.Add(link, page);
                ParserManager parsers = new ParserManager();
                TasksManager manager = new TasksManager(parsers);
                AuthenticationNeededEventArgs args = null;
                ManualResetEventSlim asked = new ManualResetEventSlim();
                Task task = manager.CreateTask(parsers.GetParserForUrl(link, false), link, new VideoTaskConfig(TestEnvironment.NewFolder(), "mp4", VideoQuality.Q360));
                task.AuthenticationNeeded += (sender, e) => { args = e; asked.Set(); };

                manager.AddTaskToQueue(task);

                Assert.True(asked.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(reason, args.Reason);
                Assert.Equal(source, args.Source);
                Assert.Equal(AuthenticationManager.LoginStatus.NotLoggedIn, args.LoginResult.Result);
                // The task waits for an answer rather than failing.
                Assert.NotEqual(TaskStatus.Failed, task.TaskStatus);
            }
        }
    }
}
