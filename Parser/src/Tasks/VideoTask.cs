/*
 * Chooses which link of a parse result a video download task fetches, and builds the converter
 * argument string for it. FindBestVideoLinkAccordingToConfiguration asks FindVideoByFormat for the
 * configured format, then falls back through other container formats, audio-only links and mp3. It
 * sets m_ConversionNeeded when the chosen container differs from the configured one, and in some
 * cases it rewrites m_Config.Format. FindVideoByFormat picks the link whose height is closest to
 * the configured quality, preferring a video-only stream paired through FindAudioByFormat when
 * that stream is closer. GetConversionParams turns the input path, the configured format and the
 * output path into arguments.
 */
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
            
            // Replaces the config the base constructor read with a VideoTaskConfig, so the
            // VideoTaskConfig casts below hold for tasks restored from XML.
            m_Config = new VideoTaskConfig((XmlElement)t.GetElementsByTagName("Config")[0]);
        }

        public override VideoLink FindBestVideoLinkAccordingToConfiguration()
        {
            VideoLink link = FindVideoByFormat(m_Config.Format);

            int prefHeight = CalculateVideoQuality(((VideoTaskConfig)m_Config).VideoQuality);

            // When ParserBase.Online is false and an mp4 link is either below the preferred height
            // or not 60fps, other containers are examined for something better.
            if (link != null && (prefHeight > link.FormatInfo.Height || !link.FormatInfo.Is60FPS) && m_Config.Format == "mp4" && !ParserBase.Online)
            {
                var otherFormatLink = FindVideoByFormat(new string[] { "flv", "avi", "webm" });

                // Switches only to a taller link while the mp4 is under the preference, or to one
                // of equal height that is 60fps when the mp4 is not. For example, with preference
                // 1080, mp4 at 720 and webm at 1080, the webm is chosen and marked for conversion.
                if (otherFormatLink != null
                    && otherFormatLink.FormatInfo != null
                    &&
                    (
                        (otherFormatLink.FormatInfo.Height > link.FormatInfo.Height && link.FormatInfo.Height < prefHeight)
                        || (otherFormatLink.FormatInfo.Height == link.FormatInfo.Height && otherFormatLink.FormatInfo.Is60FPS && !link.FormatInfo.Is60FPS)
                    )
                    )
                {
                    link = otherFormatLink;
                    m_ConversionNeeded = true;
                }
            }
            if (link == null)
            {
                // For 3gp, the configured format itself is changed to mp4 and m_ConversionNeeded
                // is left as it was; the other branches search other containers and mark
                // conversion.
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
            // NeverConvertVideo makes the task keep the found container by adopting its format
            // rather than converting.
            if (link != null && m_ConversionNeeded && ConfigurationManager.Instance.NeverConvertVideo == true)
            {
                m_Config.Format = link.FormatInfo.Format;
                m_ConversionNeeded = false;
            }

            // mp4 links from the YouKu source always go through conversion, using the stream-copy
            // branch in GetConversionParams.
            if (link != null && link.FormatInfo.Format == "mp4" && m_Config.Format == "mp4" && ParseResult.Source == "YouKu")
            {
                m_ConversionNeeded = true;
            }

            if (link == null)
            {
                m_ConversionNeeded = false;
                // With no video link, an audio link is sought instead, with quality derived from
                // the preferred height, e.g. Q720 gives 720 and then 256.
                int quality = AudioQualityFromVideoHeight(CalculateVideoQuality(((VideoTaskConfig)m_Config).VideoQuality));
                link = FindAudioByFormat(m_Config.Format, quality, false);
            }
            if (link == null)
            {
                // As a last resort, any mp3 link is taken; on success the configured format
                // switches to mp3.
                link = FindVideoByFormat("mp3");
                if (link != null)
                {
                    m_Config.Format = "mp3";
                }
                m_ConversionNeeded = false;
            }

            // If the chosen link matches IsBadLink and a HEAD request to its first URL does not
            // return 200, every such link is removed from VideoLinks and the whole selection runs
            // again on the reduced list.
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
            // A link counts as bad only when it has more than one URL and the first one contains
            // "/sq/0".
            return link != null && link.Url != null && link.Url.Count > 1 && link.Url[0].Contains("/sq/0");
        }

        private bool urlExists(string url)
        {
            // True only for a 200 response; any exception, including the WebException that
            // GetResponse throws for error statuses, yields false.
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
                // Q8K and any value not listed map to 4320.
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
            VideoLink linkWithAudio = null;
            VideoLink videoOnlyLink = null;
            // Whenever the base selection returns a link, it wins outright, and format and height
            // matching is skipped.
            VideoLink liveLink = base.FindBestVideoLinkAccordingToConfiguration();
            if (liveLink != null)
            {
                return liveLink;
            }
            int targetQuality = CalculateVideoQuality(((VideoTaskConfig)m_Config).VideoQuality);

            int minHeightDifVideoOnly = int.MaxValue;
            int minHeightDif = int.MaxValue;

            foreach (var link in VidParseResult.VideoLinks)
            {
                var formatInfo = link.FormatInfo;
                // Links without format info, in an unlisted format, or with height 0 (audio-only)
                // are never chosen here.
                if (formatInfo == null || !format.Contains(formatInfo.Format) || formatInfo.Height <= 0)
                {
                    continue;
                }
                if (link.FormatInfo.AudioQuality == -1 && ParserBase.Online)
                {
                    continue;
                }
                // Distance from the target height: with target 1080, both 720 and 1440 score 360
                // and tie.
                var heightDif = Math.Abs(formatInfo.Height - targetQuality);
                if (link.FormatInfo.AudioQuality == -1)
                {
                    if (link.Url.Count > 0 && link.Url[0] != null)
                    {
                        if (heightDif < minHeightDifVideoOnly)
                        {
                            minHeightDifVideoOnly = heightDif;
                            videoOnlyLink = link;
                        }
                        else if (heightDif == minHeightDifVideoOnly)
                        {
                            // On ties between video-only links, a 60fps link is preferred at
                            // targets of 720 or more; otherwise an mp4 link is replaced by a webm
                            // link.
                            if (targetQuality >= 720 && !videoOnlyLink.FormatInfo.Is60FPS && link.FormatInfo.Is60FPS)
                            {
                                videoOnlyLink = link;
                            }
                            else if (videoOnlyLink.FormatInfo.Format == "mp4" && link.FormatInfo.Format == "webm")
                            {
                                videoOnlyLink = link;
                            }
                        }
                    }
                }
                else if (heightDif < minHeightDif && link.Url.Count > 0 && link.Url[0] != null)
                {
                    minHeightDif = heightDif;
                    linkWithAudio = link;
                }
            }

            // The video-only stream is used when it is strictly closer, or equally close and 60fps
            // while the audio-carrying link is not. A strictly smaller distance implies
            // videoOnlyLink is set, since both distances start at int.MaxValue.
            if (minHeightDifVideoOnly < minHeightDif || (minHeightDifVideoOnly == minHeightDif && videoOnlyLink != null && videoOnlyLink.FormatInfo != null && linkWithAudio != null && linkWithAudio.FormatInfo != null && videoOnlyLink.FormatInfo.Is60FPS && !linkWithAudio.FormatInfo.Is60FPS))
            {
                var audioQuality = AudioQualityFromVideoHeight(videoOnlyLink.FormatInfo.Height);
                VideoLink audio = FindAudioByFormat(videoOnlyLink.FormatInfo.Format, audioQuality, videoOnlyLink.WebmCanBeMergedWithM4A);
                if (audio != null)
                {
                    videoOnlyLink.Audio = audio;
                    return videoOnlyLink;
                }
                else
                {
                    // Without a matching audio stream the video-only link is abandoned, and the
                    // audio-carrying link, possibly null, is returned.
                    return linkWithAudio;
                }
            }
            else if (!ParserBase.Online && linkWithAudio != null && videoOnlyLink != null && videoOnlyLink.Itag == 136 && linkWithAudio.Itag == 22) // 720p m4v need audio
            {
                var audioQuality = AudioQualityFromVideoHeight(videoOnlyLink.FormatInfo.Height);
                var audio = FindAudioByFormat(videoOnlyLink.FormatInfo.Format, audioQuality, videoOnlyLink.WebmCanBeMergedWithM4A);
                if (audio != null)
                {
                    videoOnlyLink.Audio = audio;

                    return videoOnlyLink;

                }
            }
            return linkWithAudio;
        }

        /// <summary>
        /// Find a sound link
        /// </summary>
        /// <returns>A sound link or null</returns>
        private VideoLink FindAudioByFormat(string format, int audioQuality, bool webmCanBeMergedWithM4A)
        {
            // Considers only height-0 links whose format equals the target, or m4a for an mp4
            // target, or m4a for a webm target when merging is allowed. It keeps the one nearest
            // in AudioQuality; for example, wanting 256 with 128 and 320 available picks 320
            // (distance 64 against 128). On a tie, a link with the same Itag replaces the current
            // pick if it is original audio and the current pick is not.
            int minQualityDif = int.MaxValue;
            VideoLink bestAudio = null;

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
                var qualityDif = Math.Abs(audioQuality - formatInfo.AudioQuality);
                if (qualityDif < minQualityDif && link.Url.Count > 0 && link.Url[0] != null)
                {
                    minQualityDif = qualityDif;
                    bestAudio = link;
                }
                else if (qualityDif == minQualityDif && link.Url.Count > 0 && link.Url[0] != null && bestAudio.Itag == link.Itag && !bestAudio.IsOriginalAudio && link.IsOriginalAudio)
                {
                    bestAudio = link;
                }
            }
            return bestAudio;
        }

        private int AudioQualityFromVideoHeight(int height)
        {
            // For example, 1080 gives 1024, 720 gives 256, 480 gives 128, 360 gives 96, and 300 or
            // less gives 64.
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

            // "-y" is included for every target except avi, whose branch replaces the whole option
            // string.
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
                // For mkv the result is, e.g., -i "in.flv" -y -f matroska -vcodec copy -acodec
                // copy "out.mkv".
                additionalParams += " -f matroska -vcodec copy -acodec copy";
            }
            else if (originalFormat == "mp4" && m_Config.Format == "mp4" && ParseResult.Source == "YouKu")
            {
                // For YouKu mp4-to-mp4, the streams are copied with a fixed option string, and the
                // -y and format options above are skipped.
                return "-i \"" + originalFile + "\"" + " -c:v copy -c:s copy" + " \"" + convertedFilePath + "\"";
            }
            return "-i \"" + originalFile + "\"" + additionalParams + " \"" + convertedFilePath + "\"";

        }
    }
}
