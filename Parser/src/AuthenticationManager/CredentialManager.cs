using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Configuration;

namespace AuthenticationManager
{
    /// <summary>
    /// User names and passwords per source, kept in credentials.xml in the program's data folder,
    /// each password encrypted for the Windows user (DPAPI).
    /// </summary>
    public class CredentialManager
    {
        private static readonly CredentialManager instance = new CredentialManager();
        private static object syncRoot = new object();

        private string m_Path = Path.Combine(ConfigurationManager.DataFolder, "credentials.xml");

        public static CredentialManager Instance
        {
            get { return instance; }
        }

        private XmlDocument Load()
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(m_Path))
            {
                doc.Load(m_Path);
            }
            else
            {
                doc.AppendChild(doc.CreateElement("Credentials"));
            }
            return doc;
        }

        private XmlElement Find(XmlDocument doc, string source)
        {
            foreach (XmlElement element in doc.DocumentElement.ChildNodes)
            {
                if (element.GetAttribute("Source") == source)
                {
                    return element;
                }
            }
            return null;
        }

        public KeyValuePair<string, string> GetCredential(string source)
        {
            lock (syncRoot)
            {
                XmlElement element = Find(Load(), source);
                if (element == null)
                {
                    return new KeyValuePair<string, string>("", "");
                }
                string password = element.GetAttribute("Password");
                if (element.HasAttribute("ProtectedPassword"))
                {
                    password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(element.GetAttribute("ProtectedPassword")), null, DataProtectionScope.CurrentUser));
                }
                return new KeyValuePair<string, string>(element.GetAttribute("UserName"), password);
            }
        }

        public void AddCredential(string userName, string password, string source)
        {
            lock (syncRoot)
            {
                XmlDocument doc = Load();
                XmlElement element = Find(doc, source);
                if (element == null)
                {
                    element = doc.CreateElement("Credential");
                    element.SetAttribute("Source", source);
                    doc.DocumentElement.AppendChild(element);
                }
                element.SetAttribute("UserName", userName);
                element.RemoveAttribute("Password");
                element.SetAttribute("ProtectedPassword", Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser)));
                Directory.CreateDirectory(Path.GetDirectoryName(m_Path));
                doc.Save(m_Path);
            }
        }
    }
}
