using System;
using System.Xml;
using Parser.Parsers;
using Parser.Parsers.Base;

namespace Parser.Tasks
{
    /// <summary>
    /// A task that parses a list and queues a task for each of its videos.
    /// </summary>
    public class PlaylistTask : Task
    {
        private ParserManager m_ParserManager;

        public PlaylistTask(ParserBase parser, TaskConfig config, string url, ParserManager parserManager, TasksManager tasksManager) : base(parser, config, url, tasksManager)
        {
            m_ParserManager = parserManager;
        }

        public PlaylistTask(XmlElement t, ParserBase parser, ParserManager parserManager, TasksManager tasksManager) : base(t, parser, tasksManager)
        {
            m_ParserManager = parserManager;
        }

        public override void StartTask()
        {
            throw new NotImplementedException();
        }
    }
}
