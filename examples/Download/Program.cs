using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Configuration;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks;
using Parser.Tasks.Config;

namespace Download
{
    /// <summary>
    /// Does what the window does for one link or local file:
    /// Download &lt;link or local file&gt; &lt;folder&gt; &lt;format&gt; [quality]
    /// </summary>
    public static class Program
    {
        private static readonly string[] AudioFormats = { "mp3", "m4a", "aac", "wav" };

        public static int Main(string[] args)
        {
            // Exit code 2 means a usage error. 1 means a refusal or a failed download.
            if (args.Length < 3 || string.IsNullOrWhiteSpace(args[0]))
            {
                Console.Error.WriteLine("No link given. Usage: Download <link or local file> <folder> <format> [quality, e.g. 720 or 128]");
                return 2;
            }
            string link = args[0];
            string folder = Path.GetFullPath(args[1]);
            string format = args[2].ToLowerInvariant();
            Directory.CreateDirectory(folder);

            ManualResetEvent loaded = new ManualResetEvent(false);
            // The handler is attached before the load starts, so a load that ends at once still
            // sets the event.
            GlobalConfiguration.Instance.OnConfigurationLoaded += (sender, e) => loaded.Set();
            GlobalConfiguration.Instance.LoadConfigAsync();
            // After 30 seconds the run goes on without the loaded configuration. The licence
            // checks below then see whatever state the configuration has by then.
            loaded.WaitOne(TimeSpan.FromSeconds(30));

            TaskConfig config;
            try
            {
                if (AudioFormats.Contains(format))
                {
                    // The quality names the enum member: "128" gives AudioQuality.Q128. Without a
                    // fourth argument it is Q192.
                    config = new AudioTaskConfig(folder, format, (AudioQuality)Enum.Parse(typeof(AudioQuality), "Q" + (args.Length > 3 ? args[3] : "192")));
                }
                else
                {
                    // "1080p" and "1080" both give VideoQuality.Q1080. Without a fourth argument
                    // it is Q720.
                    config = new VideoTaskConfig(folder, format, (VideoQuality)Enum.Parse(typeof(VideoQuality), "Q" + (args.Length > 3 ? args[3].ToUpperInvariant().TrimEnd('P') : "720")));
                }
            }
            catch (ArgumentException)
            {
                Console.Error.WriteLine("Unknown quality: " + args[3] + ". Usage: Download <link or local file> <folder> <format> [quality, e.g. 720 or 128]");
                return 2;
            }

            ParserManager parsers = new ParserManager();
            TasksManager tasks = new TasksManager(parsers);
            // Only files that are new to the folder count as made. A file that is overwritten in
            // place is not reported.
            HashSet<string> before = new HashSet<string>(Directory.GetFiles(folder));
            // A path that exists on disk wins over reading the text as a link. It then needs no
            // parser.
            bool localFile = File.Exists(link);
            ParserBase parser = localFile ? null : parsers.GetParserForUrl(link, false);
            if (parser == null && !localFile)
            {
                Console.Error.WriteLine("Nothing can download this link: " + link);
                return 1;
            }

            // The window's checks before a start (MainWindow.MayStartDownload, then DownloadLink's local files),
            // with the English texts of their messages.
            string refused = null;
            if (GlobalConfiguration.Instance.License == License.LicenseExpired)
            {
                refused = "Your licence has expired.";
            }
            else if (GlobalConfiguration.Instance.License == License.TrialEnded && GlobalConfiguration.Instance.BlockAfterTrial)
            {
                refused = "The trial period has ended. Buy the full version to go on.";
            }
            else if (localFile && GlobalConfiguration.Instance.Limited)
            {
                refused = "Converting files of your computer needs the full version.";
            }
            if (refused != null)
            {
                Console.Error.WriteLine(refused);
                return 1;
            }

            Task task = localFile ? tasks.CreateConversionTask(Path.GetFullPath(link), config) : tasks.CreateTask(parser, link, config);
            tasks.AddTaskToQueue(task);

            string last = "";
            while (tasks.TaskInProgress())
            {
                string state = string.Join("  ", tasks.Tasks.ToArray().Select(t => t.TaskStatus + " " + t.GeneralPercentage.ToString("0") + "%"));
                if (state != last)
                {
                    Console.WriteLine(state);
                    last = state;
                }
                // The state is polled every half second and printed only when it changes.
                Thread.Sleep(500);
            }

            string[] made = Directory.GetFiles(folder).Where(file => !before.Contains(file)).ToArray();
            foreach (string file in made)
            {
                Console.WriteLine("Made: " + file);
            }
            foreach (Task failed in tasks.Tasks.ToArray().Where(t => t.TaskStatus == TaskStatus.Failed))
            {
                Console.Error.WriteLine("Failed: " + failed.Url);
            }
            // No new file gives 1 even when no task is marked as failed.
            if (made.Length == 0)
            {
                Console.Error.WriteLine("No file was made from " + link);
                return 1;
            }
            return tasks.Tasks.Any(t => t.TaskStatus == TaskStatus.Failed) ? 1 : 0;
        }
    }
}
