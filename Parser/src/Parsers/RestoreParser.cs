using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using AuthenticationManager;
using Parser.Parsers.Base;
using Parser.Tasks;

namespace Parser.Parsers
{
    /// <summary>
    /// Reads a saved-tasks file (the data.xml TasksManager writes) as a playlist: one video per saved task's link.
    /// </summary>
    public class RestoreParser : ParserBase
    {
        /// <summary>
        /// Has no authenticator, because the link is a local file path.
        /// </summary>
        public RestoreParser() : base(null)
        {
        }

        public override bool IsTitleSupported(string title)
        {
            return false;
        }

        public override string FixTitle(string title)
        {
            return title;
        }

        public override bool IsPlaylist(string Url)
        {
            return true;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // A missing or malformed file throws here and is handled by HandleParseException.
                doc.Load(parseConfig.Url);
                List<PlaylistVideo> videos = new List<PlaylistVideo>();
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    XmlElement task = node as XmlElement;
                    // Non-element children such as comments or whitespace are skipped, and so are
                    // tasks whose link is empty.
                    string url = task == null ? "" : TasksManager.GetUrl(task);
                    if (url != "")
                    {
                        XmlNodeList titles = task.GetElementsByTagName("Title");
                        // Uses the first Title found anywhere under the task. When there is none,
                        // or it is empty, the link is shown as the title.
                        videos.Add(new PlaylistVideo(titles.Count > 0 && titles[0].InnerText != "" ? titles[0].InnerText : url, url, "", "", ""));
                    }
                }
                // The playlist is named after the file without its extension, so
                // "C:\saves\data.xml" becomes "data".
                return new PlaylistParserResult(videos, Path.GetFileNameWithoutExtension(parseConfig.Url), GetSource(), "", AuthenticationNeededReason.None, parseConfig.Url);
            }
            catch (Exception e)
            {
                return HandleParseException(e, parseConfig.Url, parseConfig.Url);
            }
        }

        public override string GetSource()
        {
            return "Restore";
        }

        public override ParseResult EmptyParseResult()
        {
            return new PlaylistParserResult(null, "", GetSource(), "", AuthenticationNeededReason.None, "");
        }
    }
}
