using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using AuthenticationManager;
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
        private VideoLink m_Link;
        private string m_DownloadedFile;
        private DateTime m_LastProgress;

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

        /// <summary>
        /// The title made safe for a file name, in the config's folder, without extension.
        /// </summary>
        private string BaseName
        {
            // The prefix goes before the cleaned title. A null or wholly invalid title becomes
            // "Video".
            get { return Path.Combine(m_Config.Dir, m_Config.Prefix + FileUtils.MakeSafeFileName(m_ParseResult.Title ?? "")); }
        }

        /// <summary>
        /// The live link of the parse result, else null.
        /// </summary>
        public virtual VideoLink FindBestVideoLinkAccordingToConfiguration()
        {
            // A live link is taken ahead of all others; subclasses try this first and use their
            // own choice only when it returns null.
            return VidParseResult.VideoLinks.FirstOrDefault(link => link.IsLive);
        }

        public abstract string GetConversionParams(string originalFile, string convertedFilePath);

        /// <summary>
        /// Waiting: parses, then asks for a download slot. Downloading: downloads. Converting: converts.
        /// </summary>
        public override void StartTask()
        {
            // A restarted task resumes at the stage it had reached.
            if (m_TaskStatus == TaskStatus.Downloading)
            {
                Run(Download);
            }
            else if (m_TaskStatus == TaskStatus.Converting)
            {
                Run(Convert);
            }
            else
            {
                Run(ParseAndQueue);
            }
        }

        private void ParseAndQueue()
        {
            if (!Parse(m_Referrer))
            {
                return;
            }
            if (VidParseResult == null || VidParseResult.VideoLinks == null || VidParseResult.VideoLinks.Count == 0)
            {
                Fail(TaskErrors.ParseFailed);
                return;
            }
            m_Link = FindBestVideoLinkAccordingToConfiguration();
            if (m_Link == null)
            {
                Fail(TaskErrors.NoLinkFound);
                return;
            }
            // The status is set before queueing, so a later StartTask goes straight to Download.
            m_TaskStatus = TaskStatus.Downloading;
            if (!m_TasksManager.AddToDownloadStartQueue(this))
            {
                Download();
            }
        }

        #region Download

        private void Download()
        {
            string extension = m_Link.FormatInfo != null ? m_Link.FormatInfo.Format : m_Config.Format;
            // A "file:" link names a local file, which is used as it stands with nothing
            // downloaded.
            if (m_Link.Url[0].StartsWith("file:"))
            {
                m_DownloadedFile = m_Link.Url[0].Substring(5);
                // An already reserved name is kept when the task resumes.
                m_FileName = m_FileName ?? ReserveFileName(extension);
            }
            else
            {
                if (m_FileName == null)
                {
                    // A fresh start sets the first part to begin at the start of the file.
                    m_PartStart = 0;
                    m_FileName = ReserveFileName(extension);
                }
                string audioFile = m_Link.Audio != null ? m_FileName + ".audio." + (m_Link.Audio.FormatInfo != null ? m_Link.Audio.FormatInfo.Format : "m4a") : null;
                // Parts that are whole files each (not BinaryMerge) get a file of their own, joined by ffmpeg.
                bool segments = !m_Link.BinaryMerge && m_Link.Url.Count > 1;
                // Each entry holds the url, target file and referrer. BinaryMerge parts, or a
                // single part, all append into the same file.
                List<string[]> parts = m_Link.Url.Select((url, i) => new[] { url, segments ? m_FileName + "." + i + "." + extension : m_FileName, m_Link.Referrer }).ToList();
                if (m_Link.Audio != null)
                {
                    // Audio parts come after the video parts and append into the audio file.
                    parts.AddRange(m_Link.Audio.Url.Select(url => new[] { url, audioFile, m_Link.Audio.Referrer }));
                }
                m_LastProgress = DateTime.MinValue;
                FireProgressChanged(ProgressState.Starting, "", 0);
                // m_PartIndex survives a stop, so a restart resumes at the same part. The value -1
                // makes each following part begin at the file's current end.
                for (; m_PartIndex < parts.Count; m_PartIndex++, m_PartStart = -1)
                {
                    if (!DownloadPart(parts[m_PartIndex][0], parts[m_PartIndex][1], parts[m_PartIndex][2] ?? m_Referrer, parts.Count))
                    {
                        return;
                    }
                }
                m_DownloadedFile = m_FileName;
                if (segments)
                {
                    // The concat list names files relative to the list's folder. Single quotes are
                    // written as '\'' so that ffmpeg's quoting keeps them.
                    File.WriteAllLines(m_FileName + ".list.txt", parts.Take(m_Link.Url.Count).Select(part => "file '" + Path.GetFileName(part[1]).Replace("'", "'\\''") + "'"));
                }
                if (audioFile != null)
                {
                    m_DownloadedFile = m_FileName + ".merged." + extension;
                }
                // The segments are joined before muxing, because the mux reads the joined file.
                if ((segments && !RunFfmpeg("-f concat -safe 0 -i \"" + m_FileName + ".list.txt\" -c copy -y \"" + m_FileName + "\""))
                    || (audioFile != null && !RunFfmpeg("-i \"" + m_FileName + "\" -i \"" + audioFile + "\" -map 0:v -map 1:a -c copy -y \"" + m_DownloadedFile + "\"")))
                {
                    if (!Stopped)
                    {
                        Fail(TaskErrors.ConversionFailed);
                    }
                    return;
                }
            }
            if (Stopped)
            {
                return;
            }
            if (!m_ConversionNeeded)
            {
                Finish(m_DownloadedFile);
                return;
            }
            FireConversionStarted();
            if (!m_TasksManager.AddTaskToConvertingQueueIfNeeded(this))
            {
                Convert();
            }
        }

        /// <summary>
        /// Appends one part to its file with range requests of the parser's size, from what the file already holds.
        /// False when the task was stopped.
        /// </summary>
        private bool DownloadPart(string url, string file, string referrer, int partCount)
        {
            using (FileStream stream = new FileStream(file, FileMode.OpenOrCreate))
            {
                // The stream is positioned at its end, so writes append. The position counts bytes
                // of this part already on disk, which lets a resumed part continue.
                stream.Seek(0, SeekOrigin.End);
                if (m_PartStart < 0)
                {
                    m_PartStart = stream.Length;
                }
                long position = stream.Length - m_PartStart;
                long total = -1;
                byte[] buffer = new byte[65536];
                while (total < 0 || position < total)
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
                    request.Referer = referrer;
                    // The first request asks for everything. Once the total is known, later
                    // requests use the parser's chunk size.
                    long bytesPerRequest = total < 0 ? long.MaxValue : m_Parser.GetBytesPerRequest(total, VidParseResult.Length);
                    if (bytesPerRequest >= total - position)
                    {
                        request.AddRange(position);
                    }
                    else
                    {
                        request.AddRange(position, position + bytesPerRequest - 1);
                    }
                    HttpWebResponse response;
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException e)
                    {
                        using (e.Response)
                        {
                            // A 416 after some bytes means this part was already complete.
                            if (position > 0 && e.Response != null && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                            {
                                return true;
                            }
                        }
                        throw;
                    }
                    using (response)
                    using (Stream body = response.GetResponseStream())
                    {
                        if (response.StatusCode == HttpStatusCode.PartialContent)
                        {
                            // The total is read from a Content-Range of the form "bytes
                            // a-b/total".
                            total = long.Parse(response.Headers["Content-Range"].Split('/')[1]);
                        }
                        else
                        {
                            // A plain 200 reply ignored the range. The part is cut back to its
                            // start and written again from 0; an unknown length leaves total at
                            // -1.
                            stream.SetLength(m_PartStart);
                            position = 0;
                            total = response.ContentLength;
                        }
                        long read = 0;
                        DateTime start = DateTime.Now;
                        int count;
                        // The first request's long.MaxValue means the body is read to its end.
                        while (read < bytesPerRequest && (count = body.Read(buffer, 0, (int)Math.Min(buffer.Length, bytesPerRequest - read))) > 0)
                        {
                            stream.Write(buffer, 0, count);
                            stream.Flush();
                            read += count;
                            position += count;
                            if (total > 0)
                            {
                                // Example: half of part 1 out of 4 gives (1 + 0.5) * 100 / 4 =
                                // 37.5.
                                m_GeneralPercentage = (m_PartIndex + (double)position / total) * 100 / partCount;
                            }
                            // Progress events are limited to one every 200 ms.
                            if ((DateTime.Now - m_LastProgress).TotalMilliseconds >= 200)
                            {
                                m_LastProgress = DateTime.Now;
                                FireProgressChanged(ProgressState.Processing, (read / Math.Max(0.001, (DateTime.Now - start).TotalSeconds) / 1024).ToString("0") + " KB/s", total);
                            }
                            if (Stopped)
                            {
                                return false;
                            }
                        }
                        if (total < 0)
                        {
                            // With no length given, whatever arrived counts as the whole part,
                            // which ends the loop.
                            total = position;
                        }
                    }
                }
            }
            return !Stopped;
        }

        /// <summary>
        /// Creates the partial file name.part.ext, so that no other task takes the same name.
        /// </summary>
        private string ReserveFileName(string extension)
        {
            // GetAvailableFileName only checks whether a file exists. Creating the file inside the
            // lock keeps two tasks from picking the same name.
            lock (s_FileNameLock)
            {
                string fileName = FileUtils.GetAvailableFileName(BaseName + ".part", extension);
                File.Create(fileName).Dispose();
                return fileName;
            }
        }

        #endregion

        #region Conversion

        private void Convert()
        {
            FireProgressChanged(ProgressState.Converting, "", 0);
            string converted = m_FileName + "." + m_Config.Format;
            // Some argument sets lack -y, and with its input closed ffmpeg cannot confirm an
            // overwrite, so an earlier output is removed first.
            File.Delete(converted);
            if (RunFfmpeg(GetConversionParams(m_DownloadedFile, converted)))
            {
                Finish(converted);
            }
            else if (!Stopped)
            {
                Fail(TaskErrors.ConversionFailed);
            }
        }

        private bool RunFfmpeg(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg", arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardInput = true;
            info.RedirectStandardError = true;
            using (m_Process = Process.Start(info))
            {
                // Closing input makes any prompt fail instead of waiting. Reading stderr to its
                // end keeps a full pipe from stalling ffmpeg.
                m_Process.StandardInput.Close();
                m_Process.StandardError.ReadToEnd();
                m_Process.WaitForExit();
                // A stop during the run counts as a failure.
                return m_Process.ExitCode == 0 && !Stopped;
            }
        }

        #endregion

        /// <summary>
        /// Gives the made file its name (title.ext, free in the folder), removes the partial files and completes.
        /// </summary>
        private void Finish(string file)
        {
            string fileName;
            lock (s_FileNameLock)
            {
                fileName = FileUtils.GetAvailableFileName(BaseName, Path.GetExtension(file).TrimStart('.'));
                // A local source file is copied, not moved, so it stays in place.
                if (file == m_DownloadedFile && m_Link.Url[0].StartsWith("file:"))
                {
                    File.Copy(file, fileName);
                }
                else
                {
                    File.Move(file, fileName);
                }
            }
            // The partial files are removed only after the final file has its name.
            DeletePartialFiles();
            FireComplete(fileName);
        }
    }
}
