/*
 * Downloads one subtitle track as timed-text XML, writes it out as an SRT file, and reports
 * Complete or Error through OnComplete. Download first chooses the request link, then makes two
 * passes over the text nodes. The first pass merges a cue into the one before it when the two
 * overlap, and marks the absorbed cue. The second pass skips marked cues and writes numbered SRT
 * blocks. BackgroundDownload runs the same method on a new thread, so OnComplete then fires on
 * that thread.
 */
using System;
using System.Net;
using System.Threading;
using System.Xml;
using System.IO;
using System.Globalization;
using System.Web;
using Parser.Parsers;

namespace Parser.Tasks
{
    public class SubtitleTask
    {
        private SubtitleTrack _track;
        private string _videoId;
        private string _fileName;
        /// <summary>
        /// When this list link holds the list-query fragment, Download rewrites it into a request
        /// for this single track.
        /// </summary>
        private string _subtitleListLink;

        public SubtitleTask(SubtitleTrack track, string videoId, string FileName, string subtitleListLink)
        {
            _track = track;
            _videoId = videoId;
            _fileName = FileName;
            _subtitleListLink = subtitleListLink;
        }


        public void Download()
        {
            try
            {
                string Link = "";

                // The request comes from one of three sources: the track's own Url when
                // ForceDownloadFromLink is set, a rewrite of the list link, or a fixed timed-text
                // endpoint keyed by language code, URL-encoded name and video id.
                if (_track.ForceDownloadFromLink == true)
                {
                    Link = _track.Url;
                }
                else if (_subtitleListLink.Contains("&asrs=1&type=list&tlangs=1"))
                {
                    string kindParameter = "";
                    // An empty Kind leaves the kind parameter out of the request entirely.
                    if (_track.Kind != "")
                    {
                        kindParameter = "&kind=" + _track.Kind;
                    }
                    // Removing the list-query fragment and appending name, lang, the optional kind
                    // and type=track turns the list request into a request for this one track.
                    Link = _subtitleListLink.Replace("&asrs=1&type=list&tlangs=1", "");
                    Link = Link + "&name=" + HttpUtility.UrlEncode(_track.Name) + "&lang=" + _track.LangCode + kindParameter + "&type=track";
                }
                else
                {
                    Link = "https://video.google.com/timedtext?hl=" + _track.LangCode +
                            "&lang=" + _track.LangCode + "&name=" + HttpUtility.UrlEncode(_track.Name) + "&v=" + _videoId;
                }


                var req = WebRequest.Create(Link);
                using var res = (HttpWebResponse)req.GetResponse();

                // The output name is the base file name followed by the language code in
                // parentheses, passed to FileUtils.GetAvailableFileName with the srt extension.
                // The false argument overwrites the file instead of appending to it.
                using var writer = new StreamWriter(FileUtils.GetAvailableFileName(_fileName + "(" + _track.LangCode + ")", "srt"), false);        

                XmlDocument doc = new XmlDocument();
                // With no resolver set, the loader fetches no external resources, such as DTDs,
                // that the response refers to.
                doc.XmlResolver = null;
                doc.Load(res.GetResponseStream());

                if (doc.DocumentElement != null)
                {
                    // The //text query selects every text element at any depth, in document order.
                    // Each element carries start and dur attributes in seconds, which is why they
                    // are later multiplied by 1000.
                    XmlNodeList textNodes = doc.DocumentElement.SelectNodes("//text");
                    if (textNodes != null)
                    {


                        // The loop starts at 1 so each node is compared with the one before it.
                        // With zero or one text node this pass does nothing.
                        for (int i = 1; i < textNodes.Count; i++)
                        {
                            var prevNode = textNodes[i - 1];
                            var node = textNodes[i];

                            try
                            {
                                string sourceStart = node.Attributes["start"].Value;
                                string sourceDur = node.Attributes["dur"].Value;
                                double start = double.Parse(sourceStart, CultureInfo.InvariantCulture);
                                double dur = double.Parse(sourceDur, CultureInfo.InvariantCulture);
                                double end = start + dur;

                                string prevSourceStart = prevNode.Attributes["start"].Value;
                                string prevSourceDur = prevNode.Attributes["dur"].Value;
                                double prevStart = double.Parse(prevSourceStart, CultureInfo.InvariantCulture);
                                double prevDur = double.Parse(prevSourceDur, CultureInfo.InvariantCulture);

                                // Two cues overlap when the previous cue's end, rounded to
                                // milliseconds, falls after this cue's start. Example: a start of
                                // 1.0 with dur 2.5 ends at 3.5, and a current start of 3.0 is
                                // earlier, so the cues merge.
                                if (Math.Round(prevStart + prevDur, 3) > start)
                                {
                                    prevNode.InnerText = prevNode.InnerText + Environment.NewLine + node.InnerText;
                                    // If a later cue exists, the merged cue is stretched to end
                                    // 0.01 s before it. With a next start of 5.0 and a previous
                                    // start of 1.0, dur becomes 3.99. For the last cue, the merged
                                    // cue instead ends where the absorbed cue ended.
                                    if (i + 1 < textNodes.Count)
                                    {
                                        double nextStart = double.Parse(textNodes[i + 1].Attributes["start"].Value, CultureInfo.InvariantCulture);
                                        prevNode.Attributes["dur"].Value = (nextStart - 0.01 - prevStart).ToString(CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        prevNode.Attributes["dur"].Value = (end - prevStart).ToString(CultureInfo.InvariantCulture);
                                    }
                                    // The marker text tells the second pass to skip this cue. The
                                    // extra i++ moves the next comparison to the pair after it, so
                                    // a marked node never serves as a predecessor.
                                    node.InnerText = "SKIPPP$$$";
                                    i++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A node that lacks start or dur, or holds an unparsable number,
                                // is only logged, and the pass goes on with the next pair.
                                Console.WriteLine("Exception raised when parsing xml node {0}: {1}", node, ex);
                            }
                        }

                        // A number is used only when a cue is actually written, so marked or
                        // failing nodes leave no gaps in the SRT numbering.
                        int number = 1;
                        for (int i = 0; i < textNodes.Count; i++)
                        {
                            var node = textNodes[i];
                            try
                            {
                                if (node.InnerText == "SKIPPP$$$")
                                    continue;

                                var sourceStart = node.Attributes["start"].Value;
                                var sourceDur = node.Attributes["dur"].Value;
                                var start = double.Parse(sourceStart, CultureInfo.InvariantCulture);
                                var dur = double.Parse(sourceDur, CultureInfo.InvariantCulture);
                                var end = start + dur;

                                // HTML-decoding turns entities still present after XML parsing
                                // into plain characters.
                                var decodedText = HttpUtility.HtmlDecode(node.InnerText);

                                var startTime = TimeSpan.FromMilliseconds(start * 1000);
                                var endTime = TimeSpan.FromMilliseconds(end * 1000);
                                // Times use the SRT form hours:minutes:seconds,milliseconds. For
                                // example, a start of 3723.5 becomes 01:02:03,500.
                                var startText = string.Format("{0:D2}:{1:D2}:{2:D2},{3:D3}", startTime.Hours, startTime.Minutes, startTime.Seconds, startTime.Milliseconds);
                                var endText = string.Format("{0:D2}:{1:D2}:{2:D2},{3:D3}", endTime.Hours, endTime.Minutes, endTime.Seconds, endTime.Milliseconds);

                                // Each block is the number, the time range, the text (several
                                // lines after a merge) and a blank line.
                                writer.WriteLine(number++);
                                writer.WriteLine(startText + " --> " + endText);
                                writer.WriteLine(decodedText);
                                writer.WriteLine("");


                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Exception raised when parsing xml node {0}: {1}", node, ex);
                            }
                        }
                    }

                }

                writer.Close();
                res.Close();
                // Complete is raised only after the writer is closed, so the file is flushed by
                // the time handlers run.
                FireOnComplete(ProgressState.Complete);
            }
            catch
            {
                // Any exception from the request, file creation or XML load ends here and is
                // reported as Error, with no details.
                FireOnComplete(ProgressState.Error);
            }
        }

        public void BackgroundDownload()
        {
            // No reference to the thread is kept, so the caller learns the outcome only through
            // OnComplete.
            var downloadThread = new Thread(Download);
            downloadThread.Start();
        }

        public event ProgressChangedEventHandler OnComplete;
        private void FireOnComplete(ProgressState state)
        {
            // Both outcomes report 100 percent, an empty speed and a size of 0; only the state
            // tells them apart.
            var progressArgs = new ProgressChangedEventArgs(state, 100, "", 0);
            if (OnComplete != null)
                OnComplete(this, progressArgs);
        }
    }
}
