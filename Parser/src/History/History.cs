using System.IO;
using System.Xml;
using Configuration;

namespace History
{
    /// <summary>
    /// The list of finished downloads, kept in history.xml in the program's data folder.
    /// </summary>
    public class History
    {
        private static readonly History instance = new History();
        private static object syncRoot = new object();

        public static History Instance
        {
            get { return instance; }
        }

        public string HistoryPath
        {
            get { return Path.Combine(ConfigurationManager.DataFolder, "history.xml"); }
        }

        public void AddToHistory(HistoryItem item)
        {
            lock (syncRoot)
            {
                XmlDocument doc = new XmlDocument();
                if (File.Exists(HistoryPath))
                {
                    doc.Load(HistoryPath);
                }
                else
                {
                    Directory.CreateDirectory(ConfigurationManager.DataFolder);
                    doc.AppendChild(doc.CreateElement("History"));
                }
                doc.DocumentElement.AppendChild(item.GetData(doc));
                doc.Save(HistoryPath);
            }
        }
    }
}
