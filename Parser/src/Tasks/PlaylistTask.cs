using System.Xml;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Tasks.Config;

namespace Parser.Tasks
{
    /// <summary>
    /// A task that parses a list and queues a task for each of its videos.
    /// </summary>
    public class PlaylistTask : Task
    {
        /// <summary>
        /// Holds the parser lookup so each video of the list can be given the parser that matches
        /// its own link.
        /// </summary>
        private ParserManager m_ParserManager;

        public PlaylistTask(ParserBase parser, TaskConfig config, string url, ParserManager parserManager, TasksManager tasksManager) : base(parser, config, url, tasksManager)
        {
            m_ParserManager = parserManager;
        }

        /// <summary>
        /// Restores a saved list task. A saved Config with an AudioQuality element becomes an
        /// AudioTaskConfig; any other becomes a VideoTaskConfig.
        /// </summary>
        public PlaylistTask(XmlElement t, ParserBase parser, ParserManager parserManager, TasksManager tasksManager) : base(t, parser, tasksManager)
        {
            m_ParserManager = parserManager;
            XmlElement config = (XmlElement)t.GetElementsByTagName("Config")[0];
            if (config.GetElementsByTagName("AudioQuality").Count > 0)
            {
                m_Config = new AudioTaskConfig(config);
            }
            else
            {
                m_Config = new VideoTaskConfig(config);
            }
        }

        /// <summary>
        /// Parses the list, queues a task for each video with the parser that supports its link, then completes.
        /// </summary>
        public override void StartTask()
        {
            Run(() =>
            {
                // When Parse returns false it has already failed the task, raised
                // AuthenticationNeeded, or seen a stop.
                if (!Parse(null))
                {
                    return;
                }
                PlaylistParserResult playlist = m_ParseResult as PlaylistParserResult;
                // A list with no videos is reported as a failed parse, not as an empty success.
                if (playlist == null || playlist.Videos == null || playlist.Videos.Count == 0)
                {
                    Fail(TaskErrors.ParseFailed);
                    return;
                }
                foreach (PlaylistVideo video in playlist.Videos)
                {
                    // An item handed back to this list's own parser would start the same list again.
                    ParserBase parser = m_ParserManager.GetParserForUrl(video.VideoUrl, false);
                    // After a pause or stop, the remaining videos are not queued. Those already
                    // queued stay queued.
                    if (parser != null && parser != m_Parser && !Stopped)
                    {
                        // Each video's task receives its own Clone() result instead of m_Config
                        // itself.
                        m_TasksManager.AddTaskToQueue(m_TasksManager.CreateTask(parser, video.VideoUrl, m_Config.Clone()));
                    }
                }
                // A stop during the loop leaves the task unfinished rather than reporting
                // Complete.
                if (!Stopped)
                {
                    FireComplete(null);
                }
            });
        }
    }
}
