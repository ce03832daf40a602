/*
 * Chooses the concrete task type, either for a new request or for an element read from the saved
 * file. For a request, a playlist URL takes priority over the config type; otherwise an
 * AudioTaskConfig gives an AudioTask and any other config a VideoTask. From saved data, only
 * VideoTask and AudioTask elements are rebuilt, and any other element name returns null.
 */
using Parser.Parsers.Base;
using System.Xml;
using Parser.Parsers;
using Parser.Tasks.Config;

namespace Parser.Tasks
{
    public class TaskFactory
    {
        public static Task CreateTask(ParserBase parser, TaskConfig config, ParserManager parserManager, string url, TasksManager tasksManager, string referrer)
        {
            if (parser.IsPlaylist(url))
            {
                return new PlaylistTask(parser, config, url, parserManager, tasksManager);
            }
            else if (config is AudioTaskConfig)
            {
                return new AudioTask(parser, config, url, tasksManager, referrer);
            }
            else
            {
                return new VideoTask(parser, config, url, tasksManager, referrer);
            }
        }


        public static Task CreateTask(XmlElement t, ParserBase parser, TasksManager tasksManager)
        {
            Task task = null;

            if (t.Name == "VideoTask")
            {
                task = new VideoTask(t, parser, tasksManager);
            }
            else if (t.Name == "AudioTask")
            {
                task = new AudioTask(t, parser, tasksManager);
            }
            return task;
        }
    }
}
