/*
 * Extends the base TaskConfig (directory, format, prefix) with an AudioQuality. It stores that
 * value in XML as an AudioQuality element holding the enum name, and reads it back from the same
 * element.
 */
using Configuration;
using System;
using System.Xml;

namespace Parser.Tasks.Config
{
    public class AudioTaskConfig : TaskConfig
    {
        private AudioQuality audioQuality;
        public AudioQuality AudioQuality { get { return audioQuality; } }
        public AudioTaskConfig(string dir, string format, AudioQuality audioQuality, string prefix = "") : base(dir, format, prefix)
        {
            this.audioQuality = audioQuality;
        }
        public AudioTaskConfig(XmlElement xmlElement) : base(xmlElement)
        {
            // Reads the first AudioQuality element and parses it by enum name, so its text must
            // match what GetData writes.
            audioQuality = (AudioQuality)Enum.Parse(typeof(AudioQuality), xmlElement.GetElementsByTagName("AudioQuality")[0].InnerText);
        }
        public override TaskConfig Clone()
        {
            return new AudioTaskConfig(Dir, Format, audioQuality, Prefix);
        }

        public override string QualityToString()
        {
            // Drops the first character of the enum name and appends "kbps", so a name like Q192
            // would display as "192kbps".
            return audioQuality.ToString().Substring(1) + "kbps";
        }
        internal override XmlNode GetData(XmlDocument doc)
        {
            XmlNode taskConfig = base.GetData(doc);
            XmlElement quality = doc.CreateElement("AudioQuality");
            quality.InnerText = audioQuality.ToString();
            taskConfig.AppendChild(quality);

            return taskConfig;
        }
    }
}
