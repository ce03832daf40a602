using System.Xml;

namespace Parser.Tasks
{
    /// <summary>
    /// Where a task saves and in which format.
    /// </summary>
    public abstract class TaskConfig
    {
        /// <summary>
        /// A missing Dir, Format or Prefix element makes the XML constructor throw.
        /// </summary>
        private string m_Dir;
        private string m_Format;
        private string m_Prefix;

        protected TaskConfig(string dir, string format, string prefix)
        {
            m_Dir = dir;
            m_Format = format;
            m_Prefix = prefix;
        }

        /// <summary>
        /// Reads the elements that GetData writes.
        /// </summary>
        protected TaskConfig(XmlElement xmlElement)
        {
            m_Dir = xmlElement.GetElementsByTagName("Dir")[0].InnerText;
            m_Format = xmlElement.GetElementsByTagName("Format")[0].InnerText;
            m_Prefix = xmlElement.GetElementsByTagName("Prefix")[0].InnerText;
        }

        public string Dir
        {
            get { return m_Dir; }
        }

        public string Format
        {
            get { return m_Format; }
            set { m_Format = value; }
        }

        public string Prefix
        {
            get { return m_Prefix; }
        }

        /// <summary>
        /// PlaylistTask gives each video task its own Clone() result.
        /// </summary>
        public abstract TaskConfig Clone();

        public abstract string QualityToString();

        /// <summary>
        /// Subclasses add their own elements to this Config; PlaylistTask tells an audio config by
        /// its AudioQuality element.
        /// </summary>
        internal virtual XmlNode GetData(XmlDocument doc)
        {
            XmlElement config = doc.CreateElement("Config");
            XmlElement dir = doc.CreateElement("Dir");
            dir.InnerText = m_Dir;
            XmlElement format = doc.CreateElement("Format");
            format.InnerText = m_Format;
            XmlElement prefix = doc.CreateElement("Prefix");
            prefix.InnerText = m_Prefix;
            config.AppendChild(dir);
            config.AppendChild(format);
            config.AppendChild(prefix);
            return config;
        }
    }
}
