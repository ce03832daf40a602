/*
 * Extends the base TaskConfig with a VideoQuality. It stores that value in XML as a VideoQuality
 * element holding the enum name, reads it back from the same element, and renders it for display
 * by QualityToString.
 */
using Configuration;
using System;
using System.Xml;

namespace Parser.Tasks.Config
{
    public class VideoTaskConfig : TaskConfig
    {
        private VideoQuality videoQuality;
        public VideoQuality VideoQuality { get { return videoQuality; } }
        public VideoTaskConfig(string dir, string format, VideoQuality videoQuality, string prefix = ""):base(dir,format,prefix)
        {
            this.videoQuality = videoQuality;
        }
        public VideoTaskConfig(XmlElement xmlElement) :base(xmlElement)
        {
            videoQuality = (VideoQuality)Enum.Parse(typeof(VideoQuality), xmlElement.GetElementsByTagName("VideoQuality")[0].InnerText);
        }
        public override TaskConfig Clone()
        {
            return new VideoTaskConfig(Dir,Format,videoQuality,Prefix);
        }

        public override string QualityToString()
        {
            // 4K and 8K are handled separately because the generic rule below would turn Q4K into
            // "4Kp".
            if (videoQuality == VideoQuality.Q4K)
            {
                return "4K";
            }
            if (videoQuality == VideoQuality.Q8K)
            {
                return "8K";
            }
            // Drops the leading character and appends "p", e.g. Q720 becomes "720p".
            return videoQuality.ToString().Substring(1) + "p";
        }
        internal override XmlNode GetData(XmlDocument doc)
        {
            XmlNode taskConfig = base.GetData(doc);
            XmlElement quality = doc.CreateElement("VideoQuality");
            quality.InnerText = videoQuality.ToString();
            taskConfig.AppendChild(quality);

            return taskConfig;
        }
    }
}
