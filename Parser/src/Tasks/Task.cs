using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Tasks
{
    /// <summary>
    /// A job of the download list: parses its link, then does its work through the TasksManager's queues.
    /// </summary>
    public abstract class Task
    {
        /// <summary>
        /// Lock for subclasses; it is static, so it is shared by all tasks.
        /// </summary>
        protected static object s_FileNameLock = new object();

        /// <summary>
        /// Run number of the worker on this thread. Being per thread, each worker checks its own
        /// number against m_Run.
        /// </summary>
        [ThreadStatic]
        private static int t_Run;

        protected string m_Url;
        protected TaskConfig m_Config;
        protected ParseResult m_ParseResult;
        protected ParserBase m_Parser;
        protected TasksManager m_TasksManager;
        protected TaskStatus m_TaskStatus;
        protected bool m_IsPaused;
        protected double m_GeneralPercentage;

        /// <summary>
        /// The partial file (name.part.ext) the task downloads into; the files it makes beside it start with its name.
        /// </summary>
        protected string m_FileName;
        protected int m_PartIndex;
        protected long m_PartStart = -1;
        protected Process m_Process;

        private object m_RunLock = new object();
        /// <summary>
        /// Latest run number. Run and StopWorker both raise it, so an older worker sees Stopped.
        /// </summary>
        private int m_Run;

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

        /// <summary>
        /// A task saved by GetData: its link, what it was parsed to and how far it got.
        /// </summary>
        protected Task(XmlElement t, ParserBase parser, TasksManager tasksManager)
        {
            // Expects a Progress element with Percentage, File, Part and PartStart; a missing one
            // throws, and LoadTasksFromXml catches that per task. An empty File comes back as
            // null, matching GetData.
            m_Parser = parser;
            m_TasksManager = tasksManager;
            m_Url = TasksManager.GetUrl(t);
            XmlNodeList parseResult = t.GetElementsByTagName("ParseResult");
            if (parseResult.Count > 0)
            {
                m_ParseResult = new ParseResult();
                m_ParseResult.Init((XmlElement)parseResult[0]);
            }
            XmlElement progress = (XmlElement)t.GetElementsByTagName("Progress")[0];
            m_GeneralPercentage = double.Parse(progress.GetAttribute("Percentage"), CultureInfo.InvariantCulture);
            m_FileName = progress.GetAttribute("File") == "" ? null : progress.GetAttribute("File");
            m_PartIndex = int.Parse(progress.GetAttribute("Part"));
            m_PartStart = long.Parse(progress.GetAttribute("PartStart"));
        }

        #region Properties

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

        /// <summary>
        /// True in a worker of this task once it was paused, stopped or deleted, or a newer worker took over.
        /// </summary>
        protected bool Stopped
        {
            get { return t_Run != m_Run; }
        }

        #endregion

        public abstract void StartTask();

        #region Control

        public void Pause(bool pauseAlsoConverting)
        {
            // Pausing does nothing once the task is finished, failed or deleted. While converting,
            // it pauses only when pauseAlsoConverting is set.
            if (m_IsPaused || m_TaskStatus == TaskStatus.Complete || m_TaskStatus == TaskStatus.Failed || m_TaskStatus == TaskStatus.Deleted
                || (m_TaskStatus == TaskStatus.Converting && !pauseAlsoConverting))
            {
                return;
            }
            m_IsPaused = true;
            // The worker is marked stopped before OnPause handlers free its download slot and
            // start another task.
            StopWorker();
            if (OnPause != null)
            {
                OnPause(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Queues the task again; a download goes on from the size of its partial file.
        /// </summary>
        public void Resume()
        {
            // Requeued by the current status: Downloading to the download queue, Converting to the
            // converting queue, anything else to the waiting queue.
            if (!m_IsPaused)
            {
                return;
            }
            m_IsPaused = false;
            if (OnResume != null)
            {
                OnResume(this, EventArgs.Empty);
            }
            m_TasksManager.AddTaskToQueue(this);
        }

        /// <summary>
        /// Removes the task; an unfinished one also removes its partial files.
        /// </summary>
        public void Delete()
        {
            // Completion is read before the status is overwritten with Deleted.
            bool complete = m_TaskStatus == TaskStatus.Complete;
            m_TaskStatus = TaskStatus.Deleted;
            StopWorker();
            if (OnDelete != null)
            {
                OnDelete(this, EventArgs.Empty);
            }
            if (!complete)
            {
                // Waits on m_RunLock, so the files go only after the current worker has ended. The
                // caller is not blocked.
                new Thread(() => { lock (m_RunLock) DeletePartialFiles(); }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// The worker is stopped first, so its own later failure is not reported again; then the
        /// given error is.
        /// </summary>
        public void Stop(TaskErrors error)
        {
            StopWorker();
            Fail(error);
        }

        private void StopWorker()
        {
            // Raising the number stops the current worker at its next Stopped check.
            // InvalidOperationException covers a process that is already gone.
            Interlocked.Increment(ref m_Run);
            try
            {
                if (m_Process != null && !m_Process.HasExited)
                {
                    m_Process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        #endregion

        #region Work

        /// <summary>
        /// Runs work on a thread of its own, after the task's previous worker has ended.
        /// </summary>
        protected void Run(Action work)
        {
            // The number is taken before the thread starts, so a StopWorker before the lock still
            // cancels this work. Workers take m_RunLock one at a time, so a new one waits for the
            // old one to leave.
            int run = Interlocked.Increment(ref m_Run);
            new Thread(() =>
            {
                lock (m_RunLock)
                {
                    t_Run = run;
                    try
                    {
                        if (!Stopped)
                        {
                            work();
                        }
                    }
                    catch (Exception)
                    {
                        // A failure after a stop is not reported, since the stop has already set
                        // the outcome.
                        if (!Stopped)
                        {
                            Fail(TaskErrors.DownloadFailed);
                        }
                    }
                    // A failed task with no progress leaves no files behind; SaveAllTasks also
                    // leaves such tasks out.
                    if (m_TaskStatus == TaskStatus.Failed && m_GeneralPercentage <= 0)
                    {
                        DeletePartialFiles();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Parses the link (in the waiting slot). False when the task cannot go on: it failed, asks for an
        /// account, or was stopped meanwhile.
        /// </summary>
        protected bool Parse(string referrer)
        {
            // The status stays Waiting through parsing; the waiting queue frees its slot on
            // ParseFinished.
            m_TaskStatus = TaskStatus.Waiting;
            FireProgressChanged(ProgressState.Starting, "", 0);
            ParseResult result = m_Parser.ParseUrl(new ParseConfig(m_Url, m_Config, null, null, 0, referrer));
            if (result == null)
            {
                if (!Stopped)
                {
                    Fail(TaskErrors.ParseFailed);
                }
                return false;
            }
            m_ParseResult = result;
            // Fired before the stop check, so the waiting slot is freed even when the task was
            // stopped during parsing.
            if (ParseFinished != null)
            {
                ParseFinished(this, new ParsedFinishEventArgs(result));
            }
            if (Stopped)
            {
                return false;
            }
            // Not found and not available in this country are final. Any other reason asks for an
            // account.
            if (result.Result == AuthenticationNeededReason.VideoNotFound || result.Result == AuthenticationNeededReason.ContentNotAvailableInThisCountry)
            {
                Fail(TaskErrors.ParseFailed);
                return false;
            }
            if (result.Result != AuthenticationNeededReason.None)
            {
                // With no handler the task fails as Private. With one, the task is not failed and
                // the handler decides what follows.
                if (AuthenticationNeeded == null)
                {
                    Fail(TaskErrors.Private);
                    return false;
                }
                AuthenticatorBase authenticator = m_Parser.Authenticator;
                // Key is the user name and Value the password for the result's source.
                KeyValuePair<string, string> credential = CredentialManager.Instance.GetCredential(result.Source);
                LoginResult login = new LoginResult(authenticator != null ? authenticator.LoggedInState : LoginStatus.NotLoggedIn);
                AuthenticationNeeded(this, new AuthenticationNeededEventArgs(authenticator, login, result.Source, result.Result, credential.Key, credential.Value));
                return false;
            }
            return true;
        }

        protected void Fail(TaskErrors error)
        {
            m_TaskStatus = TaskStatus.Failed;
            FireProgressChanged(ProgressState.Error, "", 0);
            if (Error != null)
            {
                Error(this, new TaskErrorEventArgs(error));
            }
        }

        protected void FireComplete(string fileName)
        {
            m_TaskStatus = TaskStatus.Complete;
            // Set before the event, so the Complete progress event reports 100.
            m_GeneralPercentage = 100;
            FireProgressChanged(ProgressState.Complete, "", 0);
            if (Complete != null)
            {
                Complete(this, new CompleteEventArgs(fileName));
            }
        }

        protected void FireConversionStarted()
        {
            m_TaskStatus = TaskStatus.Converting;
            FireProgressChanged(ProgressState.Converting, "", 0);
            if (OnConversionStarted != null)
            {
                OnConversionStarted(this, EventArgs.Empty);
            }
        }

        protected void FireProgressChanged(ProgressState state, string speed, long totalFileSize)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new ProgressChangedEventArgs(state, m_GeneralPercentage, speed, totalFileSize));
            }
        }

        /// <summary>
        /// Deletes the partial file and the files made beside it (audio, merged, converted).
        /// </summary>
        protected void DeletePartialFiles()
        {
            // Nothing to do when no file was chosen or its folder is gone.
            if (m_FileName == null || !Directory.Exists(Path.GetDirectoryName(m_FileName)))
            {
                return;
            }
            try
            {
                File.Delete(m_FileName);
                // Example: for "a.part.mp4" the pattern "a.part.mp4.*" matches the files made
                // beside it. Only IOException is ignored.
                foreach (string file in Directory.GetFiles(Path.GetDirectoryName(m_FileName), Path.GetFileName(m_FileName) + ".*"))
                {
                    File.Delete(file);
                }
            }
            catch (IOException)
            {
            }
        }

        #endregion

        /// <summary>
        /// An element named after the class with the link, the config, the parse result and the progress.
        /// </summary>
        internal XmlNode GetData(XmlDocument doc)
        {
            // The element is named after the class, e.g. PlaylistTask, which LoadTasksFromXml
            // looks up by tag name. Percentage uses invariant culture.
            XmlElement task = doc.CreateElement(GetType().Name);
            XmlElement url = doc.CreateElement("Url");
            url.InnerText = m_Url;
            task.AppendChild(url);
            task.AppendChild(m_Config.GetData(doc));
            if (m_ParseResult != null)
            {
                task.AppendChild(m_ParseResult.GetData(doc));
            }
            XmlElement progress = doc.CreateElement("Progress");
            progress.SetAttribute("Percentage", m_GeneralPercentage.ToString(CultureInfo.InvariantCulture));
            progress.SetAttribute("File", m_FileName ?? "");
            progress.SetAttribute("Part", m_PartIndex.ToString());
            progress.SetAttribute("PartStart", m_PartStart.ToString());
            task.AppendChild(progress);
            return task;
        }
    }
}
