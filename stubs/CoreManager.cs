// Stand-in for the client of the maker's usage-statistics service: it sends nothing. Each AddError and
// AddAuth call is written as a line to core.log in the program's data folder.
using System;
using System.IO;
using Configuration;

namespace Core
{
    public class CoreManager
    {
        private static readonly CoreManager instance = new CoreManager();
        private static object syncRoot = new object();

        public static CoreManager Instance
        {
            get { return instance; }
        }

        public string LogPath
        {
            get { return Path.Combine(ConfigurationManager.DataFolder, "core.log"); }
        }

        private void Write(string line)
        {
            lock (syncRoot)
            {
                Directory.CreateDirectory(ConfigurationManager.DataFolder);
                File.AppendAllText(LogPath, DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
            }
        }

        public void AddError(string where, int code)
        {
            Write("Error " + where + " " + code);
        }

        public void AddAuth(string source, UseCase useCase, bool failed, bool saved)
        {
            Write("Auth " + source + " " + useCase + " failed=" + failed + " saved=" + saved);
        }
    }
}
