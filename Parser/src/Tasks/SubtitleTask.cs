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
        private string _url;
        private string _fileName;
        private string _subtitleListLink;

        public SubtitleTask(SubtitleTrack track, string VideoID, string FileName, string SubtitleListLin)
        {
            _track = track;
            _url = VideoID;
            _fileName = FileName;
            _subtitleListLink = SubtitleListLin;
        }


        public void Download()
        {
            try
            {
                string Link = "";

                if (_track.ForceDownloadFromLink == true)
                {
                    Link = _track.Url;
                }
                else if (_subtitleListLink.Contains("&asrs=1&type=list&tlangs=1"))
                {
                    string auto = "";
                    if (_track.Kind != "")
                    {
                        auto = "&kind=" + _track.Kind;
                    }
                    Link = _subtitleListLink.Replace("&asrs=1&type=list&tlangs=1", "");
                    Link = Link + "&name=" + HttpUtility.UrlEncode(_track.Name) + "&lang=" + _track.LangCode + auto + "&type=track";
                }
                else
                {
                    Link = "https://video.google.com/timedtext?hl=" + _track.LangCode +
                            "&lang=" + _track.LangCode + "&name=" + HttpUtility.UrlEncode(_track.Name) + "&v=" + _url;
                }


                var req = WebRequest.Create(Link);
                using var res = (HttpWebResponse)req.GetResponse();

                using var writer = new StreamWriter(FileUtils.GetAvailableFileName(_fileName + "(" + _track.LangCode + ")", "srt"), false);        

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(res.GetResponseStream());

                if (doc.DocumentElement != null)
                {
                    XmlNodeList node = doc.DocumentElement.SelectNodes("//text");
                    if (node != null)
                    {


                        for (int i = 1; i < node.Count; i++)
                        {
                            var prevNode = node[i - 1];
                            var node2 = node[i];

                            try
                            {
                                string sourceStart = node2.Attributes["start"].Value;
                                string sourceDur = node2.Attributes["dur"].Value;
                                double start = double.Parse(sourceStart, CultureInfo.InvariantCulture);
                                double dur = double.Parse(sourceDur, CultureInfo.InvariantCulture);
                                double end = start + dur;

                                string prevSourceStart = prevNode.Attributes["start"].Value;
                                string prevSourceDur = prevNode.Attributes["dur"].Value;
                                double prevSTart = double.Parse(prevSourceStart, CultureInfo.InvariantCulture);
                                double prevDur = double.Parse(prevSourceDur, CultureInfo.InvariantCulture);

                                if (Math.Round(prevSTart + prevDur, 3) > start)
                                {
                                    prevNode.InnerText = prevNode.InnerText + Environment.NewLine + node2.InnerText;
                                    if (i + 1 < node.Count)
                                    {
                                        double nextStart = double.Parse(node[i + 1].Attributes["start"].Value, CultureInfo.InvariantCulture);
                                        prevNode.Attributes["dur"].Value = (nextStart - 0.01 - prevSTart).ToString(CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        prevNode.Attributes["dur"].Value = (end - prevSTart).ToString(CultureInfo.InvariantCulture);
                                    }
                                    node2.InnerText = "SKIPPP$$$";
                                    i++;
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Exception raised when parsing xml node {0}: {1}", node2, ex);
                            }
                        }

                        int number = 1;
                        for (int i = 0; i < node.Count; i++)
                        {
                            var node2 = node[i];
                            try
                            {
                                if (node2.InnerText == "SKIPPP$$$")
                                    continue;

                                var sourceStart = node2.Attributes["start"].Value;
                                var sourceDur = node2.Attributes["dur"].Value;
                                var start = double.Parse(sourceStart, CultureInfo.InvariantCulture);
                                var dur = double.Parse(sourceDur, CultureInfo.InvariantCulture);
                                var end = start + dur;

                                var decodedText = HttpUtility.HtmlDecode(node2.InnerText);

                                var s = TimeSpan.FromMilliseconds(start * 1000);
                                var e = TimeSpan.FromMilliseconds(end * 1000);
                                var fs = string.Format("{0:D2}:{1:D2}:{2:D2},{3:D3}", s.Hours, s.Minutes, s.Seconds, s.Milliseconds);
                                var fe = string.Format("{0:D2}:{1:D2}:{2:D2},{3:D3}", e.Hours, e.Minutes, e.Seconds, e.Milliseconds);

                                writer.WriteLine(number++);
                                writer.WriteLine(fs + " --> " + fe);
                                writer.WriteLine(decodedText);
                                writer.WriteLine("");


                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("Exception raised when parsing xml node {0}: {1}", node2, ex);
                            }
                        }
                    }

                }

                writer.Close();
                res.Close();
                FireOnComplete(ProgressState.Complete);
            }
            catch
            {
                FireOnComplete(ProgressState.Error);
            }
        }

        public void BackgroundDownload()
        {
            var downloadThread = new Thread(Download);
            downloadThread.Start();
        }

        public event ProgressChangedEventHandler OnComplete;
        private void FireOnComplete(ProgressState state)
        {
            var progressArgs = new ProgressChangedEventArgs(state, 100, "", 0);
            if (OnComplete != null)
                OnComplete(this, progressArgs);
        }
    }
}
