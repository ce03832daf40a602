using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Configuration;
using Parser.Parsers.Base;
using Parser.Tasks.Config;

namespace Parser.Tasks
{
    public class AudioTask : DownloadTask
    {
        public AudioTask(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, string referrer = null) : base(parser, config, url, tasksManager, referrer)
        {
            m_ConversionNeeded = true;
        }

        public AudioTask(XmlElement t, ParserBase parser, TasksManager tasksManager) : base(t, parser, tasksManager)
        {
            m_ConversionNeeded = true;
            m_Config = new AudioTaskConfig((XmlElement)t.GetElementsByTagName("Config")[0]);
        }

        private Dictionary<string, int> GetFormatPriorities(AudioTaskConfig config)
        {
            var dictionary = new Dictionary<string, int>();
            if (config.Format == "m4a" || config.Format == "aac" || config.Format == "wav")
            {
                dictionary.Add("m4a", 3);
                dictionary.Add("webm", 2);
                dictionary.Add("mp4", 1);
            }
            else
            {
                dictionary.Add("m4a", 1);
                dictionary.Add("webm", 2);
                dictionary.Add("mp4", 3);
            }
            return dictionary;
        }

        public override VideoLink FindBestVideoLinkAccordingToConfiguration()
        {
            var videoLink = base.FindBestVideoLinkAccordingToConfiguration();
            if (videoLink != null)
            {
                return videoLink;
            }
            var num = int.Parse(((AudioTaskConfig)m_Config).AudioQuality.ToString().Substring(1));
            var lastFormats = GetFormatPriorities((AudioTaskConfig)m_Config);
            VidParseResult.VideoLinks.Sort(new AudioLinkComparer(num, lastFormats));
            var preferred = VidParseResult.VideoLinks.Last();
            if (preferred.FormatInfo == null)
            {
                return null;
            }
            m_ConversionNeeded = !m_Config.Format.Equals(preferred.FormatInfo.Format) || preferred.FormatInfo.Format == "m4a";
            return preferred;
        }

        public override string GetConversionParams(string originalFile, string convertedFilePath)
        {
            var text = originalFile.Substring(originalFile.LastIndexOf('.') + 1);
            var num = int.Parse(((AudioTaskConfig)m_Config).AudioQuality.ToString().Substring(1));
            if (m_Config.Format == "wav")
            {
                return "-i \"" + originalFile + "\" -y \"" + convertedFilePath + "\"";
            }
            if (m_Config.Format == "m4a")
            {
                if (text == "mp3")
                {
                    return "-i \"" + originalFile + "\" -c:a aac -b:a " + num + "k -strict -2 \"" + convertedFilePath + "\"";
                }
                if (text == "m4a")
                {
                    return "-i \"" + originalFile + "\" -vn -c:a copy \"" + convertedFilePath + "\"";
                }
                if (text == "webm")
                {
                    return "-i \"" + originalFile + "\" -vn -ab " + num + "k -strict -2 -y \"" + convertedFilePath + "\"";
                }
                return "-i \"" + originalFile + "\" -vn -c:a copy \"" + convertedFilePath + "\"";
            }
            if (m_Config.Format == "aac")
            {
                if (text == "webm")
                {
                    return "-i \"" + originalFile + "\" -vn -ab " + num + "k -strict -2 -y \"" + convertedFilePath + "\"";
                }
                if (text == "mp3")
                {
                    return "-i \"" + originalFile + "\" -strict experimental -c:a aac -b:a " + num + "k \"" + convertedFilePath + "\"";
                }
                return "-i \"" + originalFile + "\" -acodec copy \"" + convertedFilePath + "\"";
            }
            return "-i \"" + originalFile + "\" -y -acodec libmp3lame -ab " + num + "k  \"" + convertedFilePath + "\"";
        }

        private class AudioLinkComparer : IComparer<VideoLink>
        {
            private int m_TargetQuality;

            private Dictionary<string, int> m_FormatPriorities;

            public AudioLinkComparer(int targetQuality, Dictionary<string, int> formatPriorities)
            {
                m_TargetQuality = targetQuality;
                m_FormatPriorities = formatPriorities;
            }

            public int Compare(VideoLink x, VideoLink y)
            {
                var formatInfo = x.FormatInfo;
                var formatInfo2 = y.FormatInfo;
                if (x.Itag == y.Itag)
                {
                    if (ConfigurationManager.Instance.PreferredLanguage != "auto")
                    {
                        if (x.LangId == ConfigurationManager.Instance.PreferredLanguage && y.LangId != ConfigurationManager.Instance.PreferredLanguage)
                        {
                            return 1;
                        }
                        if (x.LangId != ConfigurationManager.Instance.PreferredLanguage && y.LangId == ConfigurationManager.Instance.PreferredLanguage)
                        {
                            return -1;
                        }
                    }
                    if (x.IsOriginalAudio && !y.IsOriginalAudio)
                    {
                        return 1;
                    }
                    if (!x.IsOriginalAudio && y.IsOriginalAudio)
                    {
                        return -1;
                    }
                }
                var num = CompareQuality(formatInfo, formatInfo2);
                if (num == 0 && formatInfo != null && formatInfo2 != null)
                {
                    num = CompareQualityAndHeight(formatInfo, formatInfo2);
                }
                if (num == 0 && formatInfo != null && formatInfo2 != null)
                {
                    num = CompareFormatPriority(formatInfo, formatInfo2);
                }
                return num;
            }

            private int CompareQuality(FormatInfo first, FormatInfo second)
            {
                if (first == null && second == null)
                {
                    return 0;
                }
                if (first == null)
                {
                    return -1;
                }
                if (second == null)
                {
                    return 1;
                }
                if (first.AudioQuality < m_TargetQuality && second.AudioQuality >= m_TargetQuality)
                {
                    return -1;
                }
                if (first.AudioQuality >= m_TargetQuality && second.AudioQuality < m_TargetQuality)
                {
                    return 1;
                }
                if (first.AudioQuality < m_TargetQuality && second.AudioQuality < m_TargetQuality)
                {
                    return first.AudioQuality - second.AudioQuality;
                }
                return 0;
            }

            private int CompareQualityAndHeight(FormatInfo first, FormatInfo second)
            {
                var num = first.AudioQuality + first.Height;
                return second.AudioQuality + second.Height - num;
            }

            private int CompareFormatPriority(FormatInfo first, FormatInfo second)
            {
                if (m_FormatPriorities.ContainsKey(first.Format) && m_FormatPriorities.ContainsKey(second.Format))
                {
                    return m_FormatPriorities[first.Format] - m_FormatPriorities[second.Format];
                }
                return 0;
            }
        }
    }
}
