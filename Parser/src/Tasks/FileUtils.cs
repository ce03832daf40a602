using System.IO;

namespace Parser.Tasks
{
    public static class FileUtils
    {
        /// <summary>
        /// fileName.extension, or fileName(1).extension, fileName(2).extension … when that file exists.
        /// </summary>
        public static string GetAvailableFileName(string fileName, string extension)
        {
            string path = fileName + "." + extension;
            // For example, when "a.mp4" exists the result is "a(1).mp4". The check is not atomic,
            // so callers lock and create the file.
            for (int i = 1; File.Exists(path); i++)
            {
                path = fileName + "(" + i + ")." + extension;
            }
            return path;
        }

        /// <summary>
        /// The text without the characters a file name cannot hold.
        /// </summary>
        public static string MakeSafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c.ToString(), "");
            }
            // These characters are also removed where the platform's invalid list is shorter, so
            // names stay usable on Windows.
            foreach (char c in "\\/:*?\"<>|")
            {
                name = name.Replace(c.ToString(), "");
            }
            name = name.Trim();
            // A name left empty after cleaning becomes "Video".
            return name.Length == 0 ? "Video" : name;
        }
    }
}
