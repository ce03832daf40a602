using Configuration;
using Parser.Parsers.Base;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using History;
using Parser.Parsers;
using Parser.Tasks.Config;

namespace Parser.Tasks
{
    public class VideoTask : DownloadTask
    {
        public VideoTask(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, string referrer = null) : base(parser, config, url, tasksManager, referrer) { }
        public VideoTask(XmlElement t, ParserBase parser, TasksManager tasksManager) : base(t, parser, tasksManager)
        {
            
            m_Config = new VideoTaskConfig((XmlElement)t.GetElementsByTagName("Config")[0]);
        }

        public override VideoLink FindBestVideoLinkAccordingToConfiguration()
        {
            VideoLink link = FindVideoByFormat(m_Config.Format);

            int prefHeight = CalculateVideoQuality(((VideoTaskConfig)m_Config).VideoQuality);

            if (link != null && (prefHeight > link.FormatInfo.Height || !link.FormatInfo.Is60FPS) && m_Config.Format == "mp4" && !ParserBase.Online)
            {
                var link2 = FindVideoByFormat(new string[] { "flv", "avi", "webm" });

                if (link2 != null
                    && link2.FormatInfo != null
                    &&
                    (
                        (link2.FormatInfo.Height > link.FormatInfo.Height && link.FormatInfo.Height < prefHeight)
                        || (link2.FormatInfo.Height == link.FormatInfo.Height && link2.FormatInfo.Is60FPS && !link.FormatInfo.Is60FPS)
                    )
                    )
                {
                    link = link2;
                    m_ConversionNeeded = true;
                }
            }
            if (link == null)
            {
                if (m_Config.Format == "3gp")
                {
                    m_Config.Format = "mp4";
                    link = FindVideoByFormat(m_Config.Format);
                }
                else if (m_Config.Format == "mp4")
                {
                    link = FindVideoByFormat(new string[] { "flv", "avi", "webm", "mkv", "ts" });
                    m_ConversionNeeded = true;
                }
                else if (m_Config.Format == "mkv")
                {
                    link = FindVideoByFormat(new string[] { "mp4", "webm", "flv", "avi", "ts" });
                    m_ConversionNeeded = true;
                }
                else
                {
                    link = FindVideoByFormat(new string[] { "mp4", "flv", "avi", "ts" });
                    m_ConversionNeeded = true;
                }
            }
            if (link != null && m_ConversionNeeded && ConfigurationManager.Instance.NeverConvertVideo == true)
            {
                m_Config.Format = link.FormatInfo.Format;
                m_ConversionNeeded = false;
            }

            if (link != null && link.FormatInfo.Format == "mp4" && m_Config.Format == "mp4" && ParseResult.Source == "YouKu")
            {
                m_ConversionNeeded = true;
            }

            if (link == null)
            {
                m_ConversionNeeded = false;
                int quality = AudioQualityFromVideoHeight(CalculateVideoQuality(((VideoTaskConfig)m_Config).VideoQuality));
                link = FindAudioByFormat(m_Config.Format, quality, false);
            }
            if (link == null)
            {
                link = FindVideoByFormat("mp3");
                if (link != null)
                {
                    m_Config.Format = "mp3";
                }
                m_ConversionNeeded = false;
            }

            if (IsBadLink(link) && !urlExists(link.Url[0]))
            {
                for (var i = VidParseResult.VideoLinks.Count - 1; i >= 0; i--)
                {
                    if (IsBadLink(VidParseResult.VideoLinks[i]))
                    {
                        VidParseResult.VideoLinks.RemoveAt(i);
                    }
                }

                return FindBestVideoLinkAccordingToConfiguration();
            }
            return link;
        }

        private bool IsBadLink(VideoLink link)
        {
            return link != null && link.Url != null && link.Url.Count > 1 && link.Url[0].Contains("/sq/0");
        }

        private bool urlExists(string url)
        {
            try
            {
                var request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "HEAD";
                var response = request.GetResponse() as HttpWebResponse;
                var statusCode = response.StatusCode;
                response.Close();
                return statusCode == HttpStatusCode.OK;
            }
            catch
            {
                return false;
            }
        }

        internal static int CalculateVideoQuality(VideoQuality videoQuality)
        {
            switch (videoQuality)
            {
                case VideoQuality.Q144:
                    return 144;
                case VideoQuality.Q240:
                    return 240;
                case VideoQuality.Q360:
                    return 360;
                case VideoQuality.Q480:
                    return 480;
                case VideoQuality.Q720:
                    return 720;
                case VideoQuality.Q1080:
                    return 1080;
                case VideoQuality.Q1440:
                    return 1440;
                case VideoQuality.Q4K:
                    return 2160;
                default:
                    return 4320;
            }
        }

        private VideoLink FindVideoByFormat(string format)
        {
            return FindVideoByFormat(new string[] { format });
        }

        private VideoLink FindVideoByFormat(string[] format)
        {
            VideoLink ret = null;
            VideoLink soundLink = null;
            VideoLink streamingDashAllAudioLink = base.FindBestVideoLinkAccordingToConfiguration();
            if (streamingDashAllAudioLink != null)
            {
                return streamingDashAllAudioLink;
            }
            int targetQuality = CalculateVideoQuality(((VideoTaskConfig)m_Config).VideoQuality);

            int minHeightDifSound = int.MaxValue;
            int minHeightDif = int.MaxValue;

            foreach (var link in VidParseResult.VideoLinks)
            {
                var formatInfo = link.FormatInfo;
                if (formatInfo == null || !format.Contains(formatInfo.Format) || formatInfo.Height <= 0)
                {
                    continue;
                }
                if (link.FormatInfo.AudioQuality == -1 && ParserBase.Online)
                {
                    continue;
                }
                var heightDif = Math.Abs(formatInfo.Height - targetQuality);
                if (link.FormatInfo.AudioQuality == -1)
                {
                    if (link.Url.Count > 0 && link.Url[0] != null)
                    {
                        if (heightDif < minHeightDifSound)
                        {
                            minHeightDifSound = heightDif;
                            soundLink = link;
                        }
                        else if (heightDif == minHeightDifSound)
                        {
                            if (targetQuality >= 720 && !soundLink.FormatInfo.Is60FPS && link.FormatInfo.Is60FPS)
                            {
                                soundLink = link;
                            }
                            else if (soundLink.FormatInfo.Format == "mp4" && link.FormatInfo.Format == "webm")
                            {
                                soundLink = link;
                            }
                        }
                    }
                }
                else if (heightDif < minHeightDif && link.Url.Count > 0 && link.Url[0] != null)
                {
                    minHeightDif = heightDif;
                    ret = link;
                }
            }

            if (minHeightDifSound < minHeightDif || (minHeightDifSound == minHeightDif && soundLink != null && soundLink.FormatInfo != null && ret != null && ret.FormatInfo != null && soundLink.FormatInfo.Is60FPS && !ret.FormatInfo.Is60FPS))
            {
                var audioHeight = AudioQualityFromVideoHeight(soundLink.FormatInfo.Height);
                VideoLink audio = FindAudioByFormat(soundLink.FormatInfo.Format, audioHeight, soundLink.WebmCanBeMergedWithM4A);
                if (audio != null)
                {
                    soundLink.Audio = audio;
                    return soundLink;
                }
                else
                {
                    return ret;
                }
            }
            else if (!ParserBase.Online && ret != null && soundLink != null && soundLink.Itag == 136 && ret.Itag == 22) // 720p m4v need audio
            {
                var firstAudioLinkQuality = AudioQualityFromVideoHeight(soundLink.FormatInfo.Height);
                var firstAudio = FindAudioByFormat(soundLink.FormatInfo.Format, firstAudioLinkQuality, soundLink.WebmCanBeMergedWithM4A);
                if (firstAudio != null)
                {
                    soundLink.Audio = firstAudio;

                    return soundLink;

                }
            }
            return ret;
        }

        /// <summary>
        /// Find a sound link
        /// </summary>
        /// <returns>A sound link or null</returns>
        private VideoLink FindAudioByFormat(string format, int audioQuality, bool webmCanBeMergedWithM4A)
        {
            int minSize = int.MaxValue;
            VideoLink ret = null;

            foreach (var link in VidParseResult.VideoLinks)
            {
                var formatInfo = link.FormatInfo;
                if (formatInfo == null || formatInfo.Height != 0)
                {
                    continue;
                }
                if (!(formatInfo.Format == format) && !(format == "mp4" && formatInfo.Format == "m4a") && !(format == "webm" && formatInfo.Format == "m4a" && webmCanBeMergedWithM4A))
                {
                    continue;
                }
                var heightDif = Math.Abs(audioQuality - formatInfo.AudioQuality);
                if (heightDif < minSize && link.Url.Count > 0 && link.Url[0] != null)
                {
                    minSize = heightDif;
                    ret = link;
                }
                else if (heightDif == minSize && link.Url.Count > 0 && link.Url[0] != null && ret.Itag == link.Itag && !ret.IsOriginalAudio && link.IsOriginalAudio)
                {
                    ret = link;
                }
            }
            return ret;
        }

        private int AudioQualityFromVideoHeight(int height)
        {
            if (height > 720)
            {
                return 1024;
            }
            else if (height > 500)
            {
                return 256;
            }
            else if (height > 400)
            {
                return 128;
            }
            else if (height > 300)
            {
                return 96;
            }
            return 64;
        }

        public override string GetConversionParams(string originalFile, string convertedFilePath)
        {
            var originalFormat = originalFile.Substring(originalFile.LastIndexOf('.') + 1);

            string additionalParams = " -y";
            if (m_Config.Format == "wmv")
            {
                additionalParams += " -qscale 0";
            }
            if (m_Config.Format == "avi")
            {
                additionalParams = " -c copy -vbsf h264_mp4toannexb -vtag H264";
            }
            else if (m_Config.Format == "mkv")
            {
                additionalParams += " -f matroska -vcodec copy -acodec copy";
            }
            else if (originalFormat == "mp4" && m_Config.Format == "mp4" && ParseResult.Source == "YouKu")
            {
                return "-i \"" + originalFile + "\"" + " -c:v copy -c:s copy" + " \"" + convertedFilePath + "\"";
            }
            return "-i \"" + originalFile + "\"" + additionalParams + " \"" + convertedFilePath + "\"";

        }
    }
}
