using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Configuration
{
    /// <summary>
    /// The user's settings, loaded from and saved to settings.xml in the program's data folder.
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// Volatile so that a thread skipping the lock in Instance never sees a half-built manager.
        /// </summary>
        private static volatile ConfigurationManager instance;
        private static object syncRoot = new Object();

        private string _SettingsPath;

        /// <summary>
        /// Defaults are set before Load, so any element missing from settings.xml keeps its
        /// default.
        /// </summary>
        private ConfigurationManager()
        {
            QueueSize = int.MaxValue;
            ConvertQueueSize = int.MaxValue;
            PreferredLanguage = "auto";
            Language = "en";
            LiveVideoMode = LiveVideoMode.Together;
            UseDefaultProxy = true;
            InstallSource = "";
            ProxyIP = "";
            _SettingsPath = Path.Combine(DataFolder, "settings.xml");
            Load();
            // MachineId is made once and saved straight away, so later runs reuse the same value.
            if (string.IsNullOrEmpty(MachineId))
            {
                MachineId = Guid.NewGuid().ToString();
                // Save locks syncRoot, which Instance already holds here; C# locks are re-entrant,
                // so this does not deadlock.
                Save();
            }
        }

        public static ConfigurationManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new ConfigurationManager();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// The program's data folder.
        /// </summary>
        public static string DataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "YouTubeByClick"); }
        }

        public bool Core { get; private set; }
        public string MachineId { get; private set; }
        public string InstallSource { get; private set; }

        public string Version
        {
            // Assembly version as four numbers, e.g. 1.2.0.0.
            get { return typeof(ConfigurationManager).Assembly.GetName().Version.ToString(); }
        }

        public bool IsWindowsXP
        {
            // Any Windows version with major number 5 counts.
            get { return OperatingSystem.IsWindows() && Environment.OSVersion.Version.Major == 5; }
        }

        public bool DefaultBB { get; set; }
        public bool UseProxy { get; set; }
        public bool UseDefaultProxy { get; set; }
        public string ProxyIP { get; set; }
        public int ProxyPort { get; set; }
        public string Language { get; set; }
        public bool SearchShown { get; set; }
        public bool DownloadStartedBalloon { get; set; }
        public bool DownloadFinishedBalloon { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool RemoveCompleted { get; set; }
        public bool NeverConvertVideo { get; set; }
        public bool AttachImageToMp3 { get; set; }
        public int QueueSize { get; set; }
        public int ConvertQueueSize { get; set; }
        public LiveVideoMode LiveVideoMode { get; set; }
        public string PreferredLanguage { get; set; }

        /// <summary>
        /// Every property with a setter, private ones included, is saved and loaded, so Core,
        /// MachineId and InstallSource are too. Getter-only Version and IsWindowsXP are left out.
        /// </summary>
        private PropertyInfo[] SavedProperties()
        {
            return Array.FindAll(GetType().GetProperties(), p => p.GetSetMethod(true) != null);
        }

        private void Load()
        {
            if (!File.Exists(_SettingsPath))
            {
                return;
            }
            // The first failure stops the loop: properties set before it keep the file's values,
            // the rest keep their defaults.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(_SettingsPath);
                foreach (PropertyInfo property in SavedProperties())
                {
                    // Matched by element name, so the order GetProperties returns does not matter.
                    XmlNodeList nodes = doc.GetElementsByTagName(property.Name);
                    if (nodes.Count == 0)
                    {
                        continue;
                    }
                    string text = nodes[0].InnerText;
                    // Enums are written by member name through Convert.ToString in Save and read
                    // back with Enum.Parse.
                    object value = property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, text) : Convert.ChangeType(text, property.PropertyType);
                    property.SetValue(this, value);
                }
            }
            catch (Exception)
            {
                // A damaged settings file leaves the defaults.
            }
        }

        public void Save()
        {
            lock (syncRoot)
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Settings");
                doc.AppendChild(root);
                foreach (PropertyInfo property in SavedProperties())
                {
                    XmlElement element = doc.CreateElement(property.Name);
                    element.InnerText = Convert.ToString(property.GetValue(this));
                    root.AppendChild(element);
                }
                // Creates the data folder on the first save and does nothing when it exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_SettingsPath));
                doc.Save(_SettingsPath);
            }
        }
    }
}
