using System;
using System.Xml;
using Parser.Parsers.Base;

namespace Parser.Tasks
{
    /// <summary>
    /// A job of the download list: parses its link, then does its work through the TasksManager's queues.
    /// </summary>
    public abstract class Task
    {
        protected string m_Url;
        protected TaskConfig m_Config;
        protected ParseResult m_ParseResult;
        protected ParserBase m_Parser;
        protected TasksManager m_TasksManager;
        protected TaskStatus m_TaskStatus;
        protected bool m_IsPaused;
        protected double m_GeneralPercentage;

        public event ErrorEventHandler Error;
        public event CompleteEventHandler Complete;
        public event ParserFinishEventHandler ParseFinished;
        public event EventHandler OnDelete;
        public event EventHandler OnPause;
        public event EventHandler OnResume;
        public event EventHandler OnConversionStarted;
        public event ProgressChangedEventHandler ProgressChanged;
        public event EventHandler<AuthenticationNeededEventArgs> AuthenticationNeeded;

        protected Task(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager)
        {
            m_Parser = parser;
            m_Config = config;
            m_Url = url;
            m_TasksManager = tasksManager;
        }

        protected Task(XmlElement t, ParserBase parser, TasksManager tasksManager)
        {
            throw new NotImplementedException();
        }

        public string Url
        {
            get { return m_Url; }
        }

        public TaskConfig Config
        {
            get { return m_Config; }
        }

        public ParseResult ParseResult
        {
            get { return m_ParseResult; }
        }

        public TaskStatus TaskStatus
        {
            get { return m_TaskStatus; }
        }

        public bool IsPaused
        {
            get { return m_IsPaused; }
        }

        public double GeneralPercentage
        {
            get { return m_GeneralPercentage; }
        }

        public abstract void StartTask();

        public void Pause(bool pauseAlsoConverting)
        {
            throw new NotImplementedException();
        }

        public void Resume()
        {
            throw new NotImplementedException();
        }

        public void Delete()
        {
            throw new NotImplementedException();
        }

        public void Stop(TaskErrors error)
        {
            throw new NotImplementedException();
        }

        internal XmlNode GetData(XmlDocument doc)
        {
            throw new NotImplementedException();
        }
    }
}
