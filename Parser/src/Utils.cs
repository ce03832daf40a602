using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Parser
{
    /// <summary>
    /// Text helpers of the parsers and the option tabs.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// 75 gives "1:15", 3675 gives "1:01:15".
        /// </summary>
        public static string SecondsToString(int seconds)
        {
            // Whole hours come from TotalHours, not from Hours, so a day or more is not wrapped:
            // 90000 gives "25:00:00".
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            if (time.TotalHours >= 1)
            {
                return string.Format("{0}:{1:D2}:{2:D2}", (int)time.TotalHours, time.Minutes, time.Seconds);
            }
            // Under an hour the minutes are not padded: 5 gives "0:05".
            return string.Format("{0}:{1:D2}", time.Minutes, time.Seconds);
        }

        /// <summary>
        /// Decodes the \uXXXX escapes of a JSON string.
        /// </summary>
        public static string ParseJsonString(string s)
        {
            // Each escape becomes one UTF-16 char, so a pair of escapes for one emoji joins into
            // that emoji again. Other escapes such as \n are left as they are.
            return Regex.Replace(s, @"\\u(?<code>[0-9a-fA-F]{4})", m => ((char)int.Parse(m.Groups["code"].Value, NumberStyles.HexNumber)).ToString());
        }

        /// <summary>
        /// The number the digits of the text make, 0 when there are none or they pass an int's range
        /// (the parsers' lengths then stay unknown).
        /// </summary>
        public static int ParseInt(string s)
        {
            int result;
            // All digits are joined, whatever lies between them: "1,234 views" gives 1234 and "v2
            // 10" gives 210. A minus sign is dropped, so the result is never negative.
            int.TryParse(RemoveAllButNumbers(s), out result);
            return result;
        }

        /// <summary>
        /// The text without control characters and characters outside the basic plane (emoji),
        /// its white space folded.
        /// </summary>
        public static string RemoveEverythingButSymbols(string s)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in s)
            {
                // Surrogates are dropped one by one, so a pair leaves nothing behind. White-space
                // control characters (tab, line feeds) become a space.
                if (!char.IsControl(c) && !char.IsSurrogate(c))
                {
                    builder.Append(c);
                }
                else if (char.IsWhiteSpace(c))
                {
                    builder.Append(' ');
                }
            }
            // \s also matches non-control spaces such as the no-break space, so these are folded
            // as well.
            return Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
        }

        public static string RemoveAllButNumbers(string s)
        {
            return Regex.Replace(s, "[^0-9]", "");
        }
    }
}
