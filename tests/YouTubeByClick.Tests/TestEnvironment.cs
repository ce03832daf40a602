using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace YouTubeByClick.Tests
{
    /// <summary>
    /// Gives the test run its own data folder: the program's settings, history and saved tasks go under
    /// a new temporary XDG_CONFIG_HOME.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// Set once by Init and read by every test; each run gets a new temporary folder, and
        /// nothing here deletes it.
        /// </summary>
        public static string ConfigHome;

        /// <summary>
        /// A module initializer runs before any test code, so the program never reads the caller's
        /// real XDG_CONFIG_HOME.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            ConfigHome = Path.Combine(Path.GetTempPath(), "ybc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        }

        /// <summary>
        /// Each call gives a new, distinct output folder inside ConfigHome, so tests never share
        /// downloads.
        /// </summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(ConfigHome, "out-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
