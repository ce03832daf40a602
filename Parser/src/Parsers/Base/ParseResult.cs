/*
 * Holds the outcome of parsing one media page: the source name, the authentication status, the
 * title, the image, the URL and two flags. An instance is either built in full by the main
 * constructor, or built empty and then filled from XML through Init. GetData writes Title, Source,
 * Image and Url as child elements, and Init reads them back by the same tag names. A round trip
 * therefore keeps those four values but not Result, IsVevo or IsMusic.
 */
using System;
using System.Xml;

namespace Parser.Parsers.Base
{
	public class ParseResult
	{
        protected AuthenticationManager.AuthenticationNeededReason m_Result;
        protected string m_Source;
        protected string m_Title;
        protected string m_Image;
        protected string m_Url;
		protected bool m_IsVevo;
		protected bool m_IsMusic;

		public bool IsVevo
		{
			get
			{
				return m_IsVevo;
			}
			set
			{
				m_IsVevo = value;
			}
		}

		public bool IsMusic
		{
			get
			{
				return m_IsMusic;
			}
			set
			{
				m_IsMusic = value;
			}
		}

		public string Url
		{
			get
			{
				return m_Url;
			}
			set
			{
				m_Url = value;
			}
		}

		public string Source
		{
			get
			{
				return m_Source;
			}
		}

		public AuthenticationManager.AuthenticationNeededReason Result
		{
			get
			{
				return m_Result;
			}
		}

		public string Title
		{
			get
			{
				return m_Title;
			}
			set
			{
				m_Title = value;
			}
		}

		public string Image
		{
			get
			{
				return m_Image;
			}
			set
			{
				m_Image = value;
			}
		}

        public ParseResult(string source, AuthenticationManager.AuthenticationNeededReason result, string title, string image, string url)
        {
            m_Result = result;
            m_Source = source;
            if (title != null)
            {
                // Keeps at most the first 150 characters, so a 200-character title is stored as
                // characters 0 to 149 and a 40-character title is kept whole. The Title setter
                // does not apply this limit.
                m_Title = title.Substring(0, Math.Min(title.Length, 150));
            }
            else
            {
                m_Title = null;
            }
            m_Image = image;
            m_Url = url;
        }

        /// <summary>
        /// Leaves every field at its default (null or false) until Init or the setters assign
        /// values.
        /// </summary>
        public ParseResult()
        {
        }

        public virtual void Init(XmlElement element)
		{
            // Each lookup takes the first matching descendant. A missing tag gives a null node, so
            // reading InnerText throws.
            m_Title = element.GetElementsByTagName("Title")[0].InnerText;
			m_Image = element.GetElementsByTagName("Image")[0].InnerText;
			m_Source = element.GetElementsByTagName("Source")[0].InnerText;
			m_Url = element.GetElementsByTagName("Url")[0].InnerText;
		}

		/// <summary>
		/// Only creates nodes through doc. The returned element is not attached to doc, so the
		/// caller must append it. Subclasses may override this to add their own children.
		/// </summary>
		internal virtual XmlElement GetData(XmlDocument doc)
		{
			XmlElement element = doc.CreateElement("ParseResult");
			XmlElement titleElement = doc.CreateElement("Title");
			titleElement.InnerText = Title;
			XmlElement sourceElement = doc.CreateElement("Source");
			sourceElement.InnerText = Source;
			XmlElement imageElement = doc.CreateElement("Image");
			imageElement.InnerText = Image;
			XmlElement urlElement = doc.CreateElement("Url");
			urlElement.InnerText = Url;
			element.AppendChild(titleElement);
			element.AppendChild(sourceElement);
			element.AppendChild(imageElement);
			element.AppendChild(urlElement);
			return element;
		}
	}
}
