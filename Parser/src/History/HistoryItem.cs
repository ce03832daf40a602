using System;
using System.Globalization;
using System.Xml;

namespace History
{
    /// <summary>
    /// One finished download in the history.
    /// </summary>
    public class HistoryItem
    {
        public string Url { get; private set; }
        public DateTime Date { get; private set; }
        public string Song { get; private set; }
        public string Artist { get; private set; }
        public string Format { get; private set; }
        public string Quality { get; private set; }
        public int Length { get; private set; }

        public HistoryItem(string url, DateTime date, string song, string artist, string format, string quality, int length)
        {
            Url = url;
            Date = date;
            Song = song;
            Artist = artist;
            Format = format;
            Quality = quality;
            Length = length;
        }

        internal XmlElement GetData(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("Item");
            element.SetAttribute("Url", Url);
            element.SetAttribute("Date", Date.ToString("s", CultureInfo.InvariantCulture));
            element.SetAttribute("Song", Song ?? "");
            element.SetAttribute("Artist", Artist ?? "");
            element.SetAttribute("Format", Format ?? "");
            element.SetAttribute("Quality", Quality ?? "");
            element.SetAttribute("Length", Length.ToString(CultureInfo.InvariantCulture));
            return element;
        }
    }
}
