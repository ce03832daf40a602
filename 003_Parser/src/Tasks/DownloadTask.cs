using System;
using System.Xml;
using Parser.Parsers.Base;

namespace Parser.Tasks
{
    /// <summary>
    /// A task that downloads one parsed video or its audio, then converts it when needed.
    /// </summary>
    public abstract class DownloadTask : Task
    {
        protected bool m_ConversionNeeded;
        protected string m_Referrer;

        protected DownloadTask(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, string referrer) : base(parser, config, url, tasksManager)
        {
            m_Referrer = referrer;
        }

        protected DownloadTask(XmlElement t, ParserBase parser, TasksManager tasksManager) : base(t, parser, tasksManager)
        {
        }

        public VideoParseResult VidParseResult
        {
            get { return m_ParseResult as VideoParseResult; }
        }

        public virtual VideoLink FindBestVideoLinkAccordingToConfiguration()
        {
            throw new NotImplementedException();
        }

        public abstract string GetConversionParams(string originalFile, string convertedFilePath);

        public override void StartTask()
        {
            throw new NotImplementedException();
        }
    }
}
