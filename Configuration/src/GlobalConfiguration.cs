/*
 * Keeps the application's remote configuration and license state in one lazily created singleton
 * for the whole process. LoadConfigAsync runs Load on a new thread, which tries up to three config
 * endpoints in order and stops once an attempt ends in a state other than NoConnectionToServer.
 * Each LoadFrom builds a query URL from ConfigurationManager values and parses the XML reply into
 * the private fields. It sets the License state by comparing salted double MD5 hashes of the
 * machine id, and passes any AdsConfiguration element on. OnConfigurationLoaded signals that the
 * properties now hold loaded values.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Utils;

namespace Configuration
{
	public class GlobalConfiguration
	{
        /// <summary>
        /// Raised on the thread that LoadConfigAsync starts, not on the caller's thread, after an
        /// attempt that is not NoConnectionToServer or after the last attempt.
        /// </summary>
        public event EventHandler OnConfigurationLoaded;

        /// <summary>
        /// Marked volatile so the double-checked lock in Instance hands other threads a fully
        /// constructed object.
        /// </summary>
        private static volatile GlobalConfiguration instance;
        private static object syncRoot = new Object();

        private string _Version;
        private bool _BlockAfterTrial;
        private string _UpdateUrl;
        private string _UpdaterVersion;
        private int _TotalDownloadsByName;
        private bool _UseCore;
        private bool _RC;
        private string _Fallback;
        private bool _ShowFeedback;
        private License _License;
        private ExpirationReason _TrialExpirationReason;
        private int _SecondsLeft;
        private int _TotalTrialHours;

        /// <summary>
        /// Private, so Instance is the only way to obtain the object.
        /// </summary>
        private GlobalConfiguration()
        {
        }

        public static GlobalConfiguration Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the object exists,
                // and the inner test stops two threads that both saw null from each creating one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new GlobalConfiguration();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Set only when a load ends in TrialEnded and the reply has a Reason element; otherwise it
        /// keeps its earlier value, which starts as Time.
        /// </summary>
        public ExpirationReason TrialExpirationReason
        {
            get
            {
                return _TrialExpirationReason;
            }
        }

        /// <summary>
        /// Filled from the reply, or 0 if the element is missing or not an integer; other code may
        /// overwrite it through the setter.
        /// </summary>
        public int TotalDownloadsByName
        {
            get { return _TotalDownloadsByName; }
            set { _TotalDownloadsByName = value; }
        }

        public bool ShowFeedback
        {
            get { return _ShowFeedback; }
        }

        public bool UseCore
        {
            get { return _UseCore; }
        }

        public bool RC
        {
            get { return _RC; }
        }

        public string Version
        {
            get { return _Version; }
        }

        public string UpdaterVersion
        {
            get { return _UpdaterVersion; }
        }

        public string Fallback
        {
            get { return _Fallback; }
        }

        public string UpdateUrl
        {
            get { return _UpdateUrl; }
        }

        /// <summary>
        /// Returns at once; until Load assigns them, the properties hold defaults: null strings,
        /// false, 0 and License.Unknown.
        /// </summary>
        public void LoadConfigAsync()
        {
            Thread oThread = new Thread(Load);
            oThread.Start();
        }

        /// <summary>
        /// True only when the public connectivity check also failed; NoConnectionToServer, where
        /// the internet answers but the config servers do not, does not count.
        /// </summary>
        public bool Limited
        {
            get {
                return _License == License.NoConnection;
            }
        }

        public bool BlockAfterTrial
        {
            get { return _BlockAfterTrial; }
        }

        public License License
        {
            get { return _License; }
            set { _License = value; }
        }

        public int SecondsLeft
        {
            get { return _SecondsLeft; }
        }

        public int TotalTrialHours
        {
            get { return _TotalTrialHours; }
        }

        /// <summary>
        /// Shifts every character code by a_Offset and wraps results that leave the 0 to 0xFFFF
        /// range back into it. For example, a code of 100 with offset -2 becomes 98.
        /// </summary>
        private string EncodeShort(string a_Str, short a_Offset)
        {
            int int_MaxShort = Convert.ToInt32('\uFFFF');
            int int_MinShort = Convert.ToInt32('\0');

            char[] chars = a_Str.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                int value = Convert.ToInt32(chars[i]) + a_Offset;
                if (value > int_MaxShort)
                {
                    value -= int_MaxShort;
                }
                else if (value < int_MinShort)
                {
                    value += int_MaxShort;
                }
                chars[i] = Convert.ToChar(value);
            }
            return new string(chars);
        }

        /// <summary>
        /// Tries the primary endpoint, then the backup, then a direct-IP endpoint; each fallback
        /// runs only if the previous attempt reached the internet but not the config server. Only
        /// the third call passes a_Last, so the event still fires when all three fail this way.
        /// </summary>
        private void Load()
        {
            LoadFrom("http://config.example/configV4.php?Core=", false);
            if (_License == License.NoConnectionToServer)
            {
                LoadFrom("http://config-backup.example/configV4.php?Core=", false);
            }
            if (_License == License.NoConnectionToServer)
            {
                LoadFrom("http://203.0.113.10/configV4.php?Core=", true);
            }
        }

        /// <summary>
        /// Fetches one config reply and sets the fields from it; an exception while downloading or
        /// reading a required element goes to the outer catch, which applies offline defaults.
        /// </summary>
        private void LoadFrom(string a_Url, bool a_Last)
        {
            // Parameter names are stored shifted and restored by EncodeShort with offset -2 before
            // the ConfigurationManager values are appended.
            string _strUrl =
               a_Url + ConfigurationManager.Instance.Core.ToString() +
                EncodeShort("(Ocejkpg?", -2) + ConfigurationManager.Instance.MachineId +
                EncodeShort("(xgtukqp?", -2) + ConfigurationManager.Instance.Version +
                EncodeShort("(wrfcvge?vtwg(uqwteg?", -2) + ConfigurationManager.Instance.InstallSource;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_strUrl);

            try
            {
                // Readers on other threads see Unknown while the request is in flight; every later
                // path assigns a final state.
                _License = License.Unknown;

                var response = ((HttpWebResponse)request.GetResponse());
                Stream dataStream = response.GetResponseStream();
                StreamReader sreader = new StreamReader(dataStream, Encoding.GetEncoding("utf-8"));
                string responseFromServer = sreader.ReadToEnd();
                response.Close();

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(responseFromServer);
                // These elements are required: if one is missing, reading its InnerText throws,
                // and the whole attempt falls to the catch.
                _Version = xmldoc.GetElementsByTagName("Version")[0].InnerText;
                _Fallback = xmldoc.GetElementsByTagName("Fallback")[0].InnerText;
                _UpdateUrl = xmldoc.GetElementsByTagName(EncodeShort("WrfcvgWtn", -2))[0].InnerText;
                // Flags count as true only for the text true, in any letter case.
                _UseCore = xmldoc.GetElementsByTagName("UseCore")[0].InnerText.ToLower() == "true";
                _RC = xmldoc.GetElementsByTagName("RC")[0].InnerText.ToLower() == "true";
                _ShowFeedback = xmldoc.GetElementsByTagName("ShowFeedback")[0].InnerText.ToLower() == "true";
                _UpdaterVersion = xmldoc.GetElementsByTagName(EncodeShort("WrfcvgtXgtukqp", -2))[0].InnerText;
                // The next three values are optional: a missing or malformed element falls back to
                // true, 144 hours or 0 instead of failing the load.
                try
                {
                    _BlockAfterTrial = xmldoc.GetElementsByTagName(EncodeShort("DCV", -2))[0].InnerText.ToLower() == "true";                    
                }
                catch
                {
                    _BlockAfterTrial = true;
                }
                try
                {
                    _TotalTrialHours = Int32.Parse(xmldoc.GetElementsByTagName(EncodeShort("Jqwtu", -2))[0].InnerText.ToLower());
                }
                catch
                {
                    _TotalTrialHours = 144;
                }
                try
                {
                    _TotalDownloadsByName = Int32.Parse(xmldoc.GetElementsByTagName(EncodeShort("VqvcnFqypnqcfuD{Pcog", -2))[0].InnerText.ToLower());
                }
                catch
                {
                    _TotalDownloadsByName = 0;
                }

                // An element present exactly once selects the paid-license path; its text must
                // equal the MD5 of the machine id's lowercase MD5 plus a fixed salt.
                XmlNodeList license = xmldoc.GetElementsByTagName(EncodeShort("RtqXgtukqp", -2));
                if (license.Count == 1)
                {
                    if (license[0].InnerText == MD5(MD5(ConfigurationManager.Instance.MachineId) + "<LICENSE_SALT>"))
                    {
                        _License = License.License;
                        // Time left is required here; a missing or non-integer value throws into
                        // the catch, which replaces the license state with a no-connection state.
                        _SecondsLeft = Int32.Parse(xmldoc.GetElementsByTagName(EncodeShort("Vkog", -2))[0].InnerText);
                    }
                    else
                    {
                        _License = License.LicenseExpired;
                    }
                }
                else
                {
                    // Without a single license element, the trial element decides; a mismatch or a
                    // missing element ends the trial.
                    XmlNodeList trial = xmldoc.GetElementsByTagName(EncodeShort("Vtkcn", -2));
                    if (trial.Count == 1)
                    {
                        if (trial[0].InnerText == MD5(MD5(ConfigurationManager.Instance.MachineId) + "<TRIAL_SALT>"))
                        {
                            // DefaultBB forces TrialEnded even when the trial hash matches.
                            if (ConfigurationManager.Instance.DefaultBB)
                            {
                                _License = License.TrialEnded;
                            }
                            else
                            {
                                _License = License.Trial;
                                _SecondsLeft = Int32.Parse(xmldoc.GetElementsByTagName(EncodeShort("Vkog", -2))[0].InnerText);
                            }
                        }
                        else
                        {
                            _License = License.TrialEnded;
                        }
                    }
                    else
                    {
                        _License = License.TrialEnded;
                    }
                    // Reason is read only on the trial path and only when the result is
                    // TrialEnded; any text other than usage means Time.
                    XmlNodeList reason = xmldoc.GetElementsByTagName("Reason");
                    if (_License == License.TrialEnded && reason.Count > 0)
                    {
                        if (reason[0].InnerText == "usage")
                        {
                            _TrialExpirationReason = ExpirationReason.Usage;
                        }
                        else
                        {
                            _TrialExpirationReason = ExpirationReason.Time;
                        }
                    }
                }
                // The first AdsConfiguration element is passed whole, tag included, to
                // AdsConfiguration.LoadConfig.
                XmlNodeList ads = xmldoc.GetElementsByTagName("AdsConfiguration");
                if (ads.Count > 0)
                {
                    Configuration.AdsConfiguration.Instance.LoadConfig(ads[0].OuterXml);
                }
            }
            catch
            {
                // Offline defaults: all three version strings equal the running version, and
                // BlockAfterTrial becomes true.
                _Version = ConfigurationManager.Instance.Version;
                _UpdaterVersion = ConfigurationManager.Instance.Version;
                _Fallback = ConfigurationManager.Instance.Version;
                _UseCore = false;
                _RC = false;
                _ShowFeedback = false;
                _BlockAfterTrial = true;
                try
                {
                    // A request to a public site tells whether only the config server or the whole
                    // network is unreachable; a non-OK status or any exception counts as
                    // NoConnection.
                    var response = ((HttpWebResponse)((HttpWebRequest)HttpWebRequest.Create("https://www.google.com")).GetResponse());                    
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        _License = License.NoConnectionToServer;
                    }
                    else
                    {
                        _License = License.NoConnection;
                    }
                    response.Close();
                }
                catch
                {
                    _License = License.NoConnection;
                }
            }

            // Fires unless this attempt reached the internet but not the server while a later
            // endpoint is still to be tried.
            if (OnConfigurationLoaded != null && (!(_License == License.NoConnectionToServer) || a_Last))
            {
                OnConfigurationLoaded(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Hashes a_Str with MD5CryptoProvider and lowercases the result, because the license
        /// checks compare exact strings.
        /// </summary>
        public static string MD5(string a_Str)
        {
            MD5CryptoProvider md5 = new MD5CryptoProvider();
            md5.Create(a_Str);
            return md5.Value().ToLower();
        }
	}
}

/// <summary>
/// The four standard MD5 initial state words, A to D.
/// </summary>
internal enum MD5InitValue : uint
{
    A = 0x67452301,
    B = 0xefcdab89,
    C = 0x98badcfe,
    D = 0x10325476
}
