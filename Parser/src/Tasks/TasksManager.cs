/*
 * Holds every task the program shows, saves them to an XML file, and limits how many run at once
 * in three stages. Parsing is capped at MaxAvselConnections, downloads at the configured QueueSize
 * and conversions at ConvertQueueSize; each stage pairs a FIFO queue with an in-progress list.
 * When a task leaves a stage through one of its events, that stage's handlers drop it, unsubscribe
 * and start the next queued task. A second set of handlers saves the file and raises
 * PropertyChanged for three enabled flags.
 */
using System;
using System.Collections.Generic;
using Parser.Parsers;
using System.Xml;
using System.IO;
using Configuration;
using Core;
using System.Collections;
using System.ComponentModel;
using Parser.Parsers.Base;
using License = Configuration.License;

namespace Parser.Tasks
{
    public class TasksManager : INotifyPropertyChanged
    {
        /// <summary>
        /// This caps the waiting stage; unlike the other two stages, its limit is a constant rather
        /// than a configuration value.
        /// </summary>
        private const int MaxAvselConnections = 5;

        /// <summary>
        /// The lock is static, so every TasksManager instance shares it. Monitor locks are
        /// re-entrant, which lets the handlers below lock again on a thread that already holds it.
        /// </summary>
        private static object _locker = new object();
        private string dataFolderPath;

        private const string saveFileName = "data.xml";
        /// <summary>
        /// Counts completions while the license is Trial; see task_Complete.
        /// </summary>
        private int UpdateHistoryTimes;
        private ParserManager _parserManager;
        /// <summary>
        /// Each stage pairs a queue of tasks waiting for a slot with a list of tasks holding one:
        /// downloadingWaitingQueue with _downloadingInProgressTasks, waitingQueue with
        /// _waitingInProgressTasks, and convertingWaitingQueue with _convertingTasks.
        /// </summary>
        private Queue<Task> downloadingWaitingQueue;
        private Queue<Task> waitingQueue;
        private Queue<Task> convertingWaitingQueue;
        private List<Task> _downloadingInProgressTasks;
        private List<Task> _waitingInProgressTasks;
        private List<Task> _convertingTasks;
        private List<Task> _tasks;
        /// <summary>
        /// Tasks that LoadTasksFromXml(true) reads stay here, outside _tasks and with no handlers
        /// attached, until LoadTaskFromPreLoad moves them.
        /// </summary>
        private List<Task> preLoadedTasks;
        private bool _queueSuspended;
        /// <summary>
        /// Once a save is called with AllowSaveAfterThisTime set to false, this stays false and
        /// every later SaveAllTasks call does nothing.
        /// </summary>
        private bool saveAllowed = true;

        public event PropertyChangedEventHandler PropertyChanged;
        


        /// <summary>
        /// Routes a task by its current status: Downloading goes to the download queue, Converting
        /// to the conversion queue, and anything else to the waiting queue; then queued tasks are
        /// started if slots are free. A PlaylistTask bypasses every queue and limit.
        /// </summary>
        public void AddTaskToQueue(Task task)
        {
            lock (_locker)
            {

                if (task is PlaylistTask)//Started directly
                {
                    task.StartTask();
                    return;
                }

                if (task.TaskStatus == TaskStatus.Downloading)//Add to Download Queue,skip if in queue,else start it
                {
                    if (!downloadingWaitingQueue.Contains(task))
                    {
                        downloadingWaitingQueue.Enqueue(task);
                    }
                    // Handlers are attached even when the task was already queued.
                    // AddDownloadingQueueHandlers first removes any earlier set, so a task never
                    // holds two.
                    AddDownloadingQueueHandlers(task);
                    StartDownloadingIfNeeded();
                }
                else if (task.TaskStatus == TaskStatus.Converting)
                {
                    // Here, and in the waiting branch, handlers are attached only on the first
                    // enqueue, so a task that is queued again keeps its single set.
                    if (!convertingWaitingQueue.Contains(task))
                    {
                        convertingWaitingQueue.Enqueue(task);
                        AddConvertingQueueHandlers(task);
                    }
                    StartConvertingIfNeeded();
                }
                else//Add to Waiting Queue,skip if in queue,else start it
                {
                    if (!waitingQueue.Contains(task))
                    {
                        waitingQueue.Enqueue(task);
                        AddWaitingQueueHandlers(task);
                    }

                    StartWaitingIfNeeded();
                }
            }
        }

        //Returns: False if the task may run now,True if it was put on queue
        public bool AddTaskToConvertingQueueIfNeeded(Task task)
        {
            // A task that already holds a slot returns false at once. Otherwise the handlers are
            // attached, and the task either takes a free slot or joins the queue once. Example:
            // with ConvertQueueSize 2 and two tasks running, a third call returns true, and
            // StartConvertingIfNeeded starts that task later.
            lock (_locker)
            {
                if (_convertingTasks.Contains(task))
                    return false;

                AddConvertingQueueHandlers(task);
                if (_convertingTasks.Count < ConfigurationManager.Instance.ConvertQueueSize)// Add to run tasks if needed
                {
                    this._convertingTasks.Add(task);
                    return false;
                }
                else if (!convertingWaitingQueue.Contains(task))// else put at queue
                {
                    convertingWaitingQueue.Enqueue(task);
                }
                return true;
            }
        }

        /// <summary>
        /// Each of these handlers frees the task's conversion slot, starts the next queued
        /// conversion and detaches itself.
        /// </summary>
        private void AddConvertingQueueHandlers(Task task)
        {
            task.Error += new ErrorEventHandler(task_ConvertQueueError);
            task.Complete += new CompleteEventHandler(task_OnConvertQueueComplete);
            task.OnDelete += new EventHandler(task_ConvertQueueOnDelete);
        }

        private void RemoveConvertingQueueHandlers(Task task)
        {
            // A newly created delegate removes the one added earlier because delegates compare
            // equal by target and method.
            task.Error -= new ErrorEventHandler(task_ConvertQueueError);
            task.Complete -= new CompleteEventHandler(task_OnConvertQueueComplete);
            task.OnDelete -= new EventHandler(task_ConvertQueueOnDelete);
        }

        private void task_ConvertQueueError(object sender, TaskErrorEventArgs e)
        {
            lock (_locker)
            {
                // The slot is freed before StartConvertingIfNeeded runs, so the loop sees room for
                // the next task.
                _convertingTasks.Remove((Task)sender);
                StartConvertingIfNeeded();
                RemoveConvertingQueueHandlers((Task)sender);
            }
        }
        private void task_OnConvertQueueComplete(object sender, EventArgs e)
        {
            lock (_locker)
            {
                _convertingTasks.Remove((Task)sender);
                StartConvertingIfNeeded();
                RemoveConvertingQueueHandlers((Task)sender);
            }

        }
        private void task_ConvertQueueOnDelete(object sender, EventArgs e)
        {
            lock (_locker)
            {
                _convertingTasks.Remove((Task)sender);
                StartConvertingIfNeeded();
                RemoveConvertingQueueHandlers((Task)sender);
            }

        }

        /// <summary>
        /// A task leaves the waiting stage on whichever event arrives first: parse finished, error,
        /// completion, deletion or conversion start. Each of these calls ReleaseWaitingTask.
        /// </summary>
        private void AddWaitingQueueHandlers(Task task)
        {
            task.ParseFinished += new ParserFinishEventHandler(task_WaitingQueueParseFinished);
            task.Error += new ErrorEventHandler(task_WaitingQueueError);
            task.Complete += new CompleteEventHandler(task_WaitingQueueComplete);
            task.OnDelete += new EventHandler(task_WaitingQueueOnDelete);
            task.OnConversionStarted += new EventHandler(task_WaitingQueueOnConversionStarted);
        }

        private void RemoveWaitingQueueHandlers(Task task)
        {
            task.ParseFinished -= new ParserFinishEventHandler(task_WaitingQueueParseFinished);
            task.Error -= new ErrorEventHandler(task_WaitingQueueError);
            task.Complete -= new CompleteEventHandler(task_WaitingQueueComplete);
            task.OnDelete -= new EventHandler(task_WaitingQueueOnDelete);
            task.OnConversionStarted -= new EventHandler(task_WaitingQueueOnConversionStarted);
        }

        private void ReleaseWaitingTask(Task task)
        {
            lock (_locker)
            {
                // The slot is freed before StartWaitingIfNeeded so a queued task can take it.
                // Detaching the handlers stops any later event of this task from releasing it
                // again.
                _waitingInProgressTasks.Remove(task);
                StartWaitingIfNeeded();
                RemoveWaitingQueueHandlers(task);
            }
        }


        private void task_WaitingQueueParseFinished(object sender, ParsedFinishEventArgs e)
        {
            ReleaseWaitingTask((Task)sender);
        }

        private void task_WaitingQueueOnDelete(object sender, EventArgs e)
        {
            ReleaseWaitingTask((Task)sender);
        }

        private void task_WaitingQueueComplete(object sender, CompleteEventArgs e)
        {
            ReleaseWaitingTask((Task)sender);
        }

        private void task_WaitingQueueError(object sender, TaskErrorEventArgs e)
        {
            ReleaseWaitingTask((Task)sender);
        }

        private void task_WaitingQueueOnConversionStarted(object sender, EventArgs e)
        {
            ReleaseWaitingTask((Task)sender);
        }


        //Returns: False if the task may run now,True if it was put on queue
        internal bool AddToDownloadStartQueue(DownloadTask task)
        {
            // Follows the same steps as AddTaskToConvertingQueueIfNeeded, but limited by
            // QueueSize. A task that is put in the queue is started later by
            // StartDownloadingIfNeeded, not by its caller.
            lock (_locker)
            {
                if (_downloadingInProgressTasks.Contains(task))
                    return false;

                AddDownloadingQueueHandlers(task);
                if (_downloadingInProgressTasks.Count < ConfigurationManager.Instance.QueueSize)// Add to run tasks if needed
                {
                    _downloadingInProgressTasks.Add(task);
                    return false;
                }
                else if (!downloadingWaitingQueue.Contains(task))// else put at queue
                {
                    downloadingWaitingQueue.Enqueue(task);
                }

                return true;
            }
        }

        private void AddDownloadingQueueHandlers(Task task)
        {
            RemoveDownloadingQueueHandlers(task);// a task queued again keeps one set
            task.Error += new ErrorEventHandler(task_DownloadingQueueError);
            task.Complete += new CompleteEventHandler(task_DownloadingQueueComplete);
            task.OnDelete += new EventHandler(task_DownloadingQueueOnDelete);
            task.OnPause += new EventHandler(task_DownloadingQueueOnPause);
            task.OnConversionStarted += new EventHandler(task_DownloadingQueueOnConversionStarted);
        }
        private void RemoveDownloadingQueueHandlers(Task task)
        {
            task.Error -= new ErrorEventHandler(task_DownloadingQueueError);
            task.Complete -= new CompleteEventHandler(task_DownloadingQueueComplete);
            task.OnDelete -= new EventHandler(task_DownloadingQueueOnDelete);
            task.OnPause -= new EventHandler(task_DownloadingQueueOnPause);
            task.OnConversionStarted -= new EventHandler(task_DownloadingQueueOnConversionStarted);
        }

        /// <summary>
        /// Pausing gives up the download slot; the task is not put back in any queue here.
        /// </summary>
        private void task_DownloadingQueueOnPause(object sender, EventArgs e)
        {
            lock (_locker)
            {
                RemoveDownloadingQueueHandlers((Task)sender);
                _downloadingInProgressTasks.Remove((Task)sender);

                StartDownloadingIfNeeded();
            }
        }

        private void task_DownloadingQueueOnDelete(object sender, EventArgs e)
        {
            lock (_locker)
            {
                RemoveDownloadingQueueHandlers((Task)sender);
                _downloadingInProgressTasks.Remove((Task)sender);

                StartDownloadingIfNeeded();
            }
        }

        private void task_DownloadingQueueComplete(object sender, CompleteEventArgs e)
        {
            lock (_locker)
            {
                RemoveDownloadingQueueHandlers((Task)sender);
                _downloadingInProgressTasks.Remove((Task)sender);

                StartDownloadingIfNeeded();
            }
        }

        

        private void task_DownloadingQueueError(object sender, TaskErrorEventArgs e)
        {
            lock (_locker)
            {
                RemoveDownloadingQueueHandlers((Task)sender);
                _downloadingInProgressTasks.Remove((Task)sender);

                StartDownloadingIfNeeded();
            }
        }

        /// <summary>
        /// A download that moves on to conversion frees its download slot; the conversion stage
        /// counts against its own limit.
        /// </summary>
        private void task_DownloadingQueueOnConversionStarted(object sender, EventArgs e)
        {
            lock (_locker)
            {
                this.RemoveDownloadingQueueHandlers((Task)sender);
                this._downloadingInProgressTasks.Remove((Task)sender);
                this.StartDownloadingIfNeeded();
            }
        }

        /// <summary>
        /// Re-runs all three start loops. Each loop reads its limit on every pass, so a larger
        /// QueueSize starts more tasks at once. A smaller limit stops no running task; it only
        /// delays new starts.
        /// </summary>
        public void RefreshQueueSize()
        {
            lock (_locker)
            {
                StartDownloadingIfNeeded();
                StartWaitingIfNeeded();
                StartConvertingIfNeeded();
            }
        }

        /// <summary>
        /// Suspending only stops the start loops from starting queued tasks; running tasks carry
        /// on. UnsuspendQueue starts nothing itself, so queued tasks wait for RefreshQueueSize or
        /// the next queue event.
        /// </summary>
        public void SuspendQueue()
        {
            _queueSuspended = true;
        }
        public void UnsuspendQueue()
        {
            _queueSuspended = false;
        }

        /// <summary>
        /// Starts queued conversions until the running list reaches ConvertQueueSize or the queue
        /// is empty. A dequeued task that is paused or deleted is dropped without taking a slot.
        /// Example: with a limit of 2, one task running, and a queue of paused A followed by B, A
        /// is discarded and B starts.
        /// </summary>
        private void StartConvertingIfNeeded()
        {
            if (!_queueSuspended)
            {
                while (_convertingTasks.Count < ConfigurationManager.Instance.ConvertQueueSize)
                {
                    if (convertingWaitingQueue.Count > 0)
                    {
                        Task task = convertingWaitingQueue.Dequeue();
                        if (!task.IsPaused && task.TaskStatus != TaskStatus.Deleted)
                        {
                            _convertingTasks.Add(task);

                            task.StartTask();
                        }
                    }
                    else
                        break;
                }
            }


        }
        private void StartWaitingIfNeeded()
        {
            if (!_queueSuspended)
            {
                while (_waitingInProgressTasks.Count < MaxAvselConnections)
                {
                    // While 50 or more tasks wait in the download queue, no new parse starts, even
                    // when waiting-stage slots are free.
                    if (waitingQueue.Count > 0 && downloadingWaitingQueue.Count < 50)
                    {
                        Task task = waitingQueue.Dequeue();
                        if (!task.IsPaused && task.TaskStatus != TaskStatus.Deleted)
                        {
                            _waitingInProgressTasks.Add(task);

                            task.StartTask();
                        }
                    }
                    else
                        break;
                }
            }


        }
        /// <summary>
        /// Same loop as StartConvertingIfNeeded, but against QueueSize; paused or deleted tasks are
        /// dropped from the queue without starting.
        /// </summary>
        private void StartDownloadingIfNeeded()
        {
            if (!_queueSuspended)
            {
                while (_downloadingInProgressTasks.Count < ConfigurationManager.Instance.QueueSize)
                {
                    if (downloadingWaitingQueue.Count > 0)
                    {
                        Task task = downloadingWaitingQueue.Dequeue();
                        if (!task.IsPaused && task.TaskStatus != TaskStatus.Deleted)
                        {
                            _downloadingInProgressTasks.Add(task);

                            task.StartTask();
                        }
                    }
                    else
                        break;
                }
                // Every download change also retries the waiting stage, because a shorter download
                // queue can lift the 50-task hold on parsing.
                StartWaitingIfNeeded();
            }
        }

        /// <summary>
        /// Returns the internal list itself, which other methods change while holding _locker.
        /// </summary>
        public List<Task> Tasks
        {
            get { return _tasks; }
        }

        public TasksManager(ParserManager parserManager)
        {
            _parserManager = parserManager;
            downloadingWaitingQueue = new Queue<Task>();
            waitingQueue = new Queue<Task>();
            convertingWaitingQueue = new Queue<Task>();
            _queueSuspended = false;
            _downloadingInProgressTasks = new List<Task>();
            _waitingInProgressTasks = new List<Task>();
            _convertingTasks = new List<Task>();
            // Tasks are saved in a fixed subfolder of the user's application-data folder.
            dataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\YouTubeByClick";
            this._tasks = new List<Task>();
            preLoadedTasks = new List<Task>();
        }


        public Task CreateTask(ParserBase parser, string Url, TaskConfig config)
        {

            // A link typed without a scheme is requested over http, as ParserManager.RetrievePage does.
            Task task = TaskFactory.CreateTask(parser, config, _parserManager, Url.StartsWith("http") ? Url : "http://" + Url, this, null);
            return CreateTask(task);
        }
        /// <summary>
        /// Adds the task to Tasks, subscribes the saving handlers and saves, but does not queue or
        /// start the task.
        /// </summary>
        public Task CreateTask(Task task)
        {
            this.AddTask(task, false);
            SaveAllTasks();
            return task;
        }

        public int PreLoadCount
        {
            get { return preLoadedTasks.Count; }
        }

        /// <summary>
        /// Rewrites the whole file from _tasks on every call, while holding _locker.
        /// </summary>
        public void SaveAllTasks(bool AllowSaveAfterThisTime = true)
        {
            lock (_locker)
            {
                if (saveAllowed)
                {
                    // saveAllowed is updated before the early return, so a closing save that keeps
                    // the old file still blocks every later save.
                    saveAllowed = AllowSaveAfterThisTime;
                    // The closing save keeps the saved tasks that still wait on the restore bar.
                    if (!AllowSaveAfterThisTime && preLoadedTasks.Count > 0)
                    {
                        return;
                    }
                    XmlDocument doc = new XmlDocument();
                    System.Xml.XmlElement xml = doc.CreateElement("Tasks");
                    doc.AppendChild(xml);

                    foreach (Task task in _tasks)
                    {
                        // Saves every task that is not Complete, except Failed tasks with no
                        // progress (GeneralPercentage of 0 or below). A failed task with some
                        // progress is kept.
                        if (task.TaskStatus != TaskStatus.Complete && !(task.TaskStatus == TaskStatus.Failed && task.GeneralPercentage <= 0))
                        {
                            xml.AppendChild(task.GetData(doc));
                        }
                    }
                    try
                    {
                        doc.Save(dataFolderPath + "\\" + saveFileName);
                    }
                    catch
                    {
                        // A write failure is only reported, with code 114; the tasks in memory are
                        // unchanged.
                        CoreManager.Instance.AddError("SaveDataXml-TaskManager", 114);
                    }
                }
            }
        }
        public string DataXmlPath
        {
            get { return dataFolderPath + "\\" + saveFileName; }
        }

        /// <summary>
        /// Rebuilds tasks from the saved file. OnlyPreLoad set to true holds them in
        /// preLoadedTasks; false adds them to Tasks at once. A missing file loads nothing, and an
        /// unreadable one reports code 100 and loads nothing.
        /// </summary>
        public void LoadTasksFromXml(bool OnlyPreLoad)
        {
            if (System.IO.File.Exists(dataFolderPath + @"\" + saveFileName))
            {
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.Load(dataFolderPath + @"\" + saveFileName);
                }
                catch
                {
                    CoreManager.Instance.AddError("data.xml", 100);
                    return;
                }
                // PlaylistTask elements are found at any depth and rebuilt with the search-result
                // parser passed to GetParserForUrl. Each one that fails reports code 111, and
                // loading continues with the rest.
                var playlistTasks = doc.GetElementsByTagName("PlaylistTask");

                foreach (XmlElement t in playlistTasks)
                {
                    try
                    {
                        var url = GetUrl(t);

                        var parser = _parserManager.GetParserForUrl(url, _parserManager.GetYouTubeSearchResultParser(), false);
                        Task task = new PlaylistTask(t, parser, _parserManager, this);
                        AddTask(task, OnlyPreLoad);
                    }
                    catch
                    {
                        CoreManager.Instance.AddError("LoadXml-PlaylistTask", 111);
                    }
                }
                // This second pass walks only the top-level elements. TaskFactory returns null for
                // a PlaylistTask element, so playlists from the first pass are not added twice.
                foreach (XmlElement t in doc.DocumentElement.ChildNodes)
                {
                    try
                    {
                        var url = GetUrl(t);
                        // A Url that names an existing local file gets the conversion parser. Any
                        // other Url goes through GetParserForUrl with the automatic parser passed
                        // in.
                        var parser = System.IO.File.Exists(url) ? _parserManager.GetConversionParser() : _parserManager.GetParserForUrl(url, _parserManager.GetAutomaticParser(), false);

                        if (parser != null)
                        {
                            var task = TaskFactory.CreateTask(t, parser, this);
                            if (task != null)
                                this.AddTask(task, OnlyPreLoad);
                        }
                        else//Need For YouTubeVideoID
                        {
                            // When no parser is found, the element is skipped with code 113; an
                            // exception while rebuilding gives code 112 instead.
                            CoreManager.Instance.AddError("LoadXml-TaskParser", 113);
                        }
                    }
                    catch
                    {
                        CoreManager.Instance.AddError("LoadXml-Task", 112);
                    }
                }
            }
        }


        /// <summary>
        /// Reads the task's Url descendants in document order. The first non-empty one whose parent
        /// name does not contain ParseResult wins; failing that, the last non-empty one under
        /// ParseResult; failing that, an empty string. Example: a Url a under ParseResult followed
        /// by a Url b directly under the task gives b; without b, it gives a.
        /// </summary>
        internal static string GetUrl(XmlElement t)
        {
            string res = "";

            foreach (XmlElement urlNode in t.GetElementsByTagName("Url"))
            {
                if (!string.IsNullOrEmpty(urlNode.InnerText))
                {
                    if (urlNode.ParentNode.Name.Contains("ParseResult"))
                    {
                        res = urlNode.InnerText;
                        continue;
                    }
                    return urlNode.InnerText;
                }
            }
            return res;
        }


        /// <summary>
        /// Moves every held task into Tasks and subscribes its handlers, then starts a fresh hold
        /// list and saves, so the file now includes these tasks. Returns the batch that was just
        /// added.
        /// </summary>
        public List<Task> LoadTaskFromPreLoad()
        {
            foreach (var task in preLoadedTasks)
            {
                AddTask(task, false);
            }
            var res = preLoadedTasks;
            preLoadedTasks = new List<Task>();
            SaveAllTasks();
            return res;
        }

        /// <summary>
        /// A preloaded task gets no handlers and is not in Tasks, so it neither saves nor notifies
        /// until LoadTaskFromPreLoad adds it.
        /// </summary>
        private void AddTask(Task task, bool preLoad)
        {
            if (!preLoad)//Add it now
            {

                lock (_locker)
                {
                    _tasks.Add(task);
                    task_TasksAdded(task);

                    FireOnPropertyChanged();
                }
            }
            else//Store for later use (After InitWindow is loaded)
            {
                preLoadedTasks.Add(task);
            }

        }

        /// <summary>
        /// These handlers keep the saved file and the three enabled flags current, and stay
        /// attached until task_OnDelete detaches them.
        /// </summary>
        private void task_TasksAdded(Task task)
        {
            task.ParseFinished += new ParserFinishEventHandler(task_ParseFinished);
            task.Error += new ErrorEventHandler(task_Error);
            task.Complete += new CompleteEventHandler(task_Complete);
            task.OnDelete += new EventHandler(task_OnDelete);
            task.OnPause += new EventHandler(task_OnPause);
            task.OnResume += new EventHandler(task_OnResume);
            task.OnConversionStarted += new EventHandler(task_OnConversionStarted);
        }

        private void task_OnConversionStarted(object sender, EventArgs e)
        {
            FireOnPropertyChanged();
        }



        private void task_TasksRemoved(Task task)
        {
            task.ParseFinished -= new ParserFinishEventHandler(task_ParseFinished);
            task.Error -= new ErrorEventHandler(task_Error);
            task.Complete -= new CompleteEventHandler(task_Complete);
            task.OnDelete -= new EventHandler(task_OnDelete);
            task.OnPause -= new EventHandler(task_OnPause);
            task.OnResume -= new EventHandler(task_OnResume);
            task.OnConversionStarted -= new EventHandler(task_OnConversionStarted);
        }


        /// <summary>
        /// Unsubscribing before the removal stops any later event of this task from saving the file
        /// again.
        /// </summary>
        private void task_OnDelete(object sender, EventArgs e)
        {
            task_TasksRemoved((Task)sender);
            lock (_locker)
                _tasks.Remove((Task)sender);

            SaveAllTasks();
            FireOnPropertyChanged();
        }

        /// <summary>
        /// Takes the task out of Tasks only; unlike task_OnDelete, it does not save, notify or
        /// detach the task's handlers.
        /// </summary>
        public void RemoveTask(Task task)
        {
            lock (_locker)
                _tasks.Remove(task);
        }

        private void task_Error(object sender, TaskErrorEventArgs e)
        {
            SaveAllTasks();
            FireOnPropertyChanged();
        }

        private void task_Complete(object sender, EventArgs e)
        {
            #region BB
            // Each completion under a Trial license is counted. The third one, when the count is
            // already 2, switches the license to TrialEnded, sets DefaultBB and saves the
            // configuration. After that the license is no longer Trial, so counting stops.
            if (GlobalConfiguration.Instance.License == License.Trial)
            {

                if (UpdateHistoryTimes >= 2)
                {
                    GlobalConfiguration.Instance.License = License.TrialEnded;
                    ConfigurationManager.Instance.DefaultBB = true;
                    ConfigurationManager.Instance.Save();
                    
                }
                UpdateHistoryTimes++;

            }
            #endregion

            // The history entry is added before the save, and that save then leaves the completed
            // task out of the file.
            History.History.Instance.AddToHistory(CreateHistoryItem((Task)sender));
            SaveAllTasks();
            FireOnPropertyChanged();
        }

        private void task_ParseFinished(object sender, ParsedFinishEventArgs e)
        {
            SaveAllTasks();
        }

        /// <summary>
        /// By default the song is the parse title, with no artist and a length of 0. A
        /// VideoParseResult supplies the artist, song name and length instead.
        /// </summary>
        private History.HistoryItem CreateHistoryItem(Task task)
        {
            string artist = "";
            string song = task.ParseResult.Title;
            int length = 0;

            if (task.ParseResult is VideoParseResult)
            {
                artist = ((VideoParseResult)task.ParseResult).Artist;
                song = ((VideoParseResult)task.ParseResult).GetSongName();
                length = ((VideoParseResult)task.ParseResult).Length;
            }
            return new History.HistoryItem(task.Url, DateTime.Now, song, artist, task.Config.Format, task.Config.QualityToString(), length);

        }

        /// <summary>
        /// Each of the three flags scans Tasks under _locker and stops at the first match.
        /// ClearCompleted needs any Complete task, PauseAll any unpaused task that is not Complete,
        /// Failed or Converting, and ResumeAll any paused task.
        /// </summary>
        public bool ClearCompletedEnabled
        {
            get
            {
                lock (_locker)
                {
                    foreach (var task in _tasks)
                    {
                        if (task.TaskStatus == TaskStatus.Complete)
                            return true;
                    }
                    return false;
                }
            }
        }

        public bool PauseAllEnabled
        {
            get
            {
                lock (_locker)
                {
                    foreach (var task in _tasks)
                    {
                        if (task.IsPaused == false && task.TaskStatus != TaskStatus.Complete && task.TaskStatus != TaskStatus.Failed && task.TaskStatus != TaskStatus.Converting)
                            return true;
                    }
                    return false;
                }
            }
        }

        public bool ResumeAllEnabled
        {
            get
            {
                lock (_locker)
                {
                    foreach (var task in _tasks)
                    {
                        if (task.IsPaused)
                            return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Calls Pause on every task in Tasks, whatever its status, passing pauseAlsoConverting on
        /// to each one.
        /// </summary>
        public void PauseAll(bool pauseAlsoConverting)
        {
            lock (_locker)
            {
                foreach (var task in _tasks)
                {
                    task.Pause(pauseAlsoConverting);
                }
            }
        }

        /// <summary>
        /// Walks from the end so that, if Delete removes the task from _tasks through
        /// task_OnDelete, the indexes still to visit stay valid.
        /// </summary>
        public void ClearCompleted()
        {
            lock (_locker)
            {
                for (int i = _tasks.Count - 1; i >= 0; i--)
                {
                    var task = _tasks[i];
                    if (task.TaskStatus == TaskStatus.Complete)
                        task.Delete();
                }
            }
        }

        public void ResumeAll()
        {
            lock (_locker)
            {
                foreach (var task in _tasks)
                {
                    if (task.IsPaused)
                        task.Resume();
                }
            }
        }

        /// <summary>
        /// The notices carry the exact property names, so bindings read those three flags again.
        /// </summary>
        private void FireOnPropertyChanged()
        {

            OnPropertyChanged("PauseAllEnabled");
            OnPropertyChanged("ResumeAllEnabled");
            OnPropertyChanged("ClearCompletedEnabled");
        }

        private void task_OnResume(object sender, EventArgs e)
        {
            FireOnPropertyChanged();
        }

        private void task_OnPause(object sender, EventArgs e)
        {
            FireOnPropertyChanged();
        }

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison with each task's Url, so a link that differs
        /// only in case or scheme counts as new.
        /// </summary>
        public bool ContainsLink(string url)
        {
            lock (TasksManager._locker)
            {
                foreach (var task in this._tasks)
                    if (task.Url == url)
                        return true;

                return false;
            }

        }

        /// <summary>
        /// True when any task is not Complete, not Failed and not paused; converting tasks
        /// therefore count as in progress.
        /// </summary>
        public bool TaskInProgress()
        {
            lock (_locker)
            {
                foreach (var task in _tasks)
                {
                    if (task.TaskStatus != TaskStatus.Complete && task.TaskStatus != TaskStatus.Failed && task.IsPaused == false)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The four helpers from here on differ only in the parser they use: conversion, restore,
        /// automatic or search-result. The path or query is passed on unchanged, without the http
        /// prefix, and each task is added to Tasks and saved.
        /// </summary>
        public Task CreateConversionTask(string filePath, TaskConfig taskConfig)
        {
            Task task = TaskFactory.CreateTask(_parserManager.GetConversionParser(), taskConfig, _parserManager, filePath, this, null);
            return CreateTask(task);
        }

        public Task CreateRestoreTask(string url, TaskConfig taskConfig)
        {
            Task task = TaskFactory.CreateTask(_parserManager.GetRestoreParser(), taskConfig, _parserManager, url, this, null);
            return CreateTask(task);
        }


        public Task CreateDownloadByNameTask(string query, TaskConfig taskConfig)
        {
            var task = TaskFactory.CreateTask(_parserManager.GetAutomaticParser(), taskConfig, _parserManager, query, this, null);
            return CreateTask(task);
        }

        public Task CreateYouTubeSearchTask(string query, TaskConfig taskConfig)
        {
            Task task = TaskFactory.CreateTask(_parserManager.GetYouTubeSearchResultParser(), taskConfig, _parserManager, query, this, null);
            return CreateTask(task);
        }
    }
}
