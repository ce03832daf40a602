/*
 * Sets the process-wide WebRequest proxy from configuration and adjusts ServicePointManager
 * settings. When a custom proxy is enabled, it is built from the stored address, port and
 * credentials. If building it throws, proxy use is turned off and saved, and an error box is
 * shown. The fallback branch then applies either no proxy or the proxy that was in place when the
 * class loaded. Finally it disables Expect: 100-continue and adds TLS 1.2, unless a command-line
 * flag turns that off, and TLS 1.3 where the runtime accepts it.
 */
using AuthenticationManager;
using Configuration;
using GUI.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;


namespace GUI
{
    /// <summary>
    /// This class provides methods to set the program's proxy.
    /// </summary>
    internal static class ProxyUtils
    {
        /// <summary>
        /// Captured when the class is first used, before SetProxy overwrites DefaultWebProxy, so
        /// that proxy can be restored later.
        /// </summary>
        private static IWebProxy storedWebProxy = WebRequest.DefaultWebProxy;

        /// <summary>
        /// Sets the program's proxy.
        /// </summary>
        public static void SetProxy()
        {
            if (ConfigurationManager.Instance.UseProxy)
            {
                try
                {
                    WebRequest.DefaultWebProxy = new WebProxy(ConfigurationManager.Instance.ProxyIP, ConfigurationManager.Instance.ProxyPort)
                    {
                        Credentials = GetProxyCredentials()
                    };
                }
                catch
                {
                    NiceMessageBox niceMessageBox = new NiceMessageBox();
                    niceMessageBox.SetErrorProxy();
                    ConfigurationManager.Instance.UseProxy = false;
                    ConfigurationManager.Instance.Save();
                    niceMessageBox.Show();
                }
            }

            // Tested again instead of using else, so that when the catch block turns UseProxy off,
            // control falls through to here and a usable proxy setting is still applied.
            if (!ConfigurationManager.Instance.UseProxy)
            {
                if (!ConfigurationManager.Instance.UseDefaultProxy)
                {
                    WebRequest.DefaultWebProxy = null;
                }
                else
                {
                    WebRequest.DefaultWebProxy = storedWebProxy;
                }
            }
            ServicePointManager.Expect100Continue = false;
            try
            {
                // Uses |= so protocols that are already enabled stay on; any exception is ignored.
                if (!Environment.GetCommandLineArgs().Contains("--ignorevimeofix")) ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch{}
            try
            {
                // Kept in its own try so that a runtime which rejects TLS 1.3 still keeps the TLS
                // 1.2 flag set above.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13;
            }
            catch{ }

        }



        /// <summary>
        /// Gets the proxy credentials stored inside CredentialManager.
        /// </summary>
        /// <returns> the stored credentials, or the default network credentials if none are stored </returns>
        private static ICredentials GetProxyCredentials()
        {

            KeyValuePair<string, string> credentials = CredentialManager.Instance.GetCredential("Proxy");
            // An empty user name means nothing is stored; the logged-on user's default network
            // credentials are used instead.
            if (credentials.Key == "")
            {
                return CredentialCache.DefaultNetworkCredentials;
            }
            else
            {
                return new NetworkCredential(credentials.Key, credentials.Value);
            }
        }
    }
}
