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
            // Audio is converted by default; FindBestVideoLinkAccordingToConfiguration may clear
            // this once the chosen source is known.
            m_ConversionNeeded = true;
        }

        public AudioTask(XmlElement t, ParserBase parser, TasksManager tasksManager) : base(t, parser, tasksManager)
        {
            m_ConversionNeeded = true;
            // The config is read again as AudioTaskConfig, because the casts below depend on that
            // type.
            m_Config = new AudioTaskConfig((XmlElement)t.GetElementsByTagName("Config")[0]);
        }

        /// <summary>
        /// Higher numbers rank higher, since the links are sorted ascending and the last one is
        /// taken. Targets m4a, aac and wav favour m4a sources; every other target favours mp4.
        /// </summary>
        private Dictionary<string, int> GetFormatPriorities(AudioTaskConfig config)
        {
            var priorities = new Dictionary<string, int>();
            if (config.Format == "m4a" || config.Format == "aac" || config.Format == "wav")
            {
                priorities.Add("m4a", 3);
                priorities.Add("webm", 2);
                priorities.Add("mp4", 1);
            }
            else
            {
                priorities.Add("m4a", 1);
                priorities.Add("webm", 2);
                priorities.Add("mp4", 3);
            }
            return priorities;
        }

        public override VideoLink FindBestVideoLinkAccordingToConfiguration()
        {
            var liveLink = base.FindBestVideoLinkAccordingToConfiguration();
            if (liveLink != null)
            {
                return liveLink;
            }
            // The AudioQuality name after its first character is a kbps number, which becomes the
            // target here.
            var targetQuality = int.Parse(((AudioTaskConfig)m_Config).AudioQuality.ToString().Substring(1));
            var formatPriorities = GetFormatPriorities((AudioTaskConfig)m_Config);
            // This sorts the parse result's own list in place, so the best link ends up last.
            VidParseResult.VideoLinks.Sort(new AudioLinkComparer(targetQuality, formatPriorities));
            var preferred = VidParseResult.VideoLinks.Last();
            // Null formats sort lowest, so the last link lacks a format only when every link lacks
            // one.
            if (preferred.FormatInfo == null)
            {
                return null;
            }
            // Conversion is skipped only when the source already has the target format. An m4a
            // source is always passed through ffmpeg.
            m_ConversionNeeded = !m_Config.Format.Equals(preferred.FormatInfo.Format) || preferred.FormatInfo.Format == "m4a";
            return preferred;
        }

        public override string GetConversionParams(string originalFile, string convertedFilePath)
        {
            // This is the text after the last dot; a name without a dot yields the whole name.
            var originalFormat = originalFile.Substring(originalFile.LastIndexOf('.') + 1);
            var bitrateKbps = int.Parse(((AudioTaskConfig)m_Config).AudioQuality.ToString().Substring(1));
            if (m_Config.Format == "wav")
            {
                // For wav, ffmpeg chooses the codec from the output extension.
                return "-i \"" + originalFile + "\" -y \"" + convertedFilePath + "\"";
            }
            if (m_Config.Format == "m4a")
            {
                if (originalFormat == "mp3")
                {
                    return "-i \"" + originalFile + "\" -c:a aac -b:a " + bitrateKbps + "k -strict -2 \"" + convertedFilePath + "\"";
                }
                if (originalFormat == "m4a")
                {
                    return "-i \"" + originalFile + "\" -vn -c:a copy \"" + convertedFilePath + "\"";
                }
                if (originalFormat == "webm")
                {
                    return "-i \"" + originalFile + "\" -vn -ab " + bitrateKbps + "k -strict -2 -y \"" + convertedFilePath + "\"";
                }
                return "-i \"" + originalFile + "\" -vn -c:a copy \"" + convertedFilePath + "\"";
            }
            if (m_Config.Format == "aac")
            {
                if (originalFormat == "webm")
                {
                    return "-i \"" + originalFile + "\" -vn -ab " + bitrateKbps + "k -strict -2 -y \"" + convertedFilePath + "\"";
                }
                if (originalFormat == "mp3")
                {
                    return "-i \"" + originalFile + "\" -strict experimental -c:a aac -b:a " + bitrateKbps + "k \"" + convertedFilePath + "\"";
                }
                return "-i \"" + originalFile + "\" -acodec copy \"" + convertedFilePath + "\"";
            }
            // Every format not handled above is encoded to mp3 with libmp3lame at the chosen
            // bitrate.
            return "-i \"" + originalFile + "\" -y -acodec libmp3lame -ab " + bitrateKbps + "k  \"" + convertedFilePath + "\"";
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
                var xFormat = x.FormatInfo;
                var yFormat = y.FormatInfo;
                // For links with the same Itag, the preferred language wins first and original
                // audio second. Only after that does quality decide.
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
                var result = CompareQuality(xFormat, yFormat);
                if (result == 0 && xFormat != null && yFormat != null)
                {
                    result = CompareQualityAndHeight(xFormat, yFormat);
                }
                if (result == 0 && xFormat != null && yFormat != null)
                {
                    result = CompareFormatPriority(xFormat, yFormat);
                }
                return result;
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
                // A quality at or above the target beats one below it. Two below the target: the
                // higher one wins, e.g. for a target of 128, 96 beats 64. Two at or above the
                // target tie here.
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
                // The smaller sum ranks higher, which favours the lowest quality above the target
                // and no video. For example, 160+0 against 256+0 gives 96, so the 160 link sorts
                // later and is chosen.
                var firstSum = first.AudioQuality + first.Height;
                return second.AudioQuality + second.Height - firstSum;
            }

            private int CompareFormatPriority(FormatInfo first, FormatInfo second)
            {
                // Formats not in the table leave the tie unbroken.
                if (m_FormatPriorities.ContainsKey(first.Format) && m_FormatPriorities.ContainsKey(second.Format))
                {
                    return m_FormatPriorities[first.Format] - m_FormatPriorities[second.Format];
                }
                return 0;
            }
        }
    }
}
