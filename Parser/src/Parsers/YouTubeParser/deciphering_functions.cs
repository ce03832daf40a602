using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Jint;
using Jint.Runtime;

namespace Parser.Parsers.YouTubeParser
{
    /// <summary>
    /// Runs functions of the player script (base.js) that the watch page names, with Jint: the n-parameter
    /// function and the signature function. Each script is fetched once and kept with its engine.
    /// </summary>
    public static class deciphering_functions
    {
        private class PlayerScript
        {
            public string Source;
            public Engine Engine = new Engine();
            public Dictionary<string[], string> Functions = new Dictionary<string[], string>();
        }

        internal static readonly string[] NFunctionPatterns =
        {
            "\\.get\\(\"n\"\\)\\)&&\\(b=(?<name>[a-zA-Z0-9_$]+(?:\\[\\d+\\])?)\\([a-zA-Z0-9]\\)",
            "[;\\n]\\s*(?<name>[a-zA-Z0-9_$]+)\\s*=\\s*function\\([a-zA-Z0-9_$]+\\)\\s*\\{(?:(?!\\};).)+?(?:enhanced_except_|_w8_)"
        };

        internal static readonly string[] SignatureFunctionPatterns =
        {
            "\\b(?<var>[a-zA-Z0-9_$]+)&&\\(\\k<var>=(?<name>[a-zA-Z0-9_$]{2,})\\(decodeURIComponent\\(\\k<var>\\)\\)",
            "(?<name>[a-zA-Z0-9_$]+)\\s*=\\s*function\\(\\s*(?<arg>[a-zA-Z0-9_$]+)\\s*\\)\\s*\\{\\s*\\k<arg>\\s*=\\s*\\k<arg>\\.split\\(\\s*\"\"\\s*\\)"
        };

        private static readonly Dictionary<string, PlayerScript> m_Players = new Dictionary<string, PlayerScript>();

        public static string decipherN(string n, string htmlContent, YouTubeParser parser)
        {
            return Run(NFunctionPatterns, n, htmlContent, parser);
        }

        /// <summary>
        /// Passes value through the player function the patterns find; the value as it is when the page names
        /// no player script or the script has no such function.
        /// </summary>
        internal static string Run(string[] patterns, string value, string htmlContent, YouTubeParser parser)
        {
            Match match = Regex.Match(htmlContent, "\"(?:jsUrl|PLAYER_JS_URL|js)\"\\s*:\\s*\"(?<url>[^\"]+\\.js)\"");
            if (!match.Success)
            {
                return value;
            }
            string url = match.Groups["url"].Value.Replace("\\/", "/");
            url = url.StartsWith("//") ? "https:" + url : url.StartsWith("/") ? "https://www.youtube.com" + url : url;
            lock (m_Players)
            {
                PlayerScript player;
                if (!m_Players.TryGetValue(url, out player))
                {
                    player = new PlayerScript { Source = parser.RetrievePlayerScript(url) };
                    m_Players[url] = player;
                }
                string name;
                if (!player.Functions.TryGetValue(patterns, out name))
                {
                    foreach (string pattern in patterns)
                    {
                        match = Regex.Match(player.Source, pattern, RegexOptions.Singleline);
                        if (match.Success)
                        {
                            name = match.Groups["name"].Value;
                            break;
                        }
                    }
                    player.Functions[patterns] = name;
                }
                return name == null ? value : Call(player, name, value);
            }
        }

        /// <summary>
        /// Calls the function, defining from the script each name the engine misses until the call succeeds.
        /// </summary>
        private static string Call(PlayerScript player, string function, string value)
        {
            Stack<string> missing = new Stack<string>();
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    while (missing.Count > 0)
                    {
                        Define(player, missing.Peek());
                        missing.Pop();
                    }
                    player.Engine.SetValue("__value", value);
                    return player.Engine.Evaluate(function + "(__value)").ToString();
                }
                catch (JavaScriptException e) when (e.Message.EndsWith(" is not defined"))
                {
                    missing.Push(e.Message.Substring(0, e.Message.Length - " is not defined".Length));
                }
            }
            throw new InvalidOperationException("The player script's " + function + " needs too many names");
        }

        private static void Define(PlayerScript player, string name)
        {
            Match match = Regex.Match(player.Source, "(?:^|[;,\\s{}(])(?:var\\s+)?" + Regex.Escape(name) + "\\s*=(?!=)\\s*");
            if (!match.Success)
            {
                throw new InvalidOperationException(name + " is not in the player script");
            }
            string code = ReadExpression(player.Source, match.Index + match.Length);
            // The n function returns early when the script's globals are missing: they are defined here on demand.
            code = Regex.Replace(code, ";\\s*if\\s*\\(\\s*typeof\\s+[a-zA-Z0-9_$]+\\s*===?\\s*(?:\"undefined\"|'undefined'|[a-zA-Z0-9_$]+\\[\\d+\\])\\s*\\)\\s*return\\s+[a-zA-Z0-9_$]+;", ";");
            player.Engine.Execute("var " + name + "=" + code + ";");
        }

        /// <summary>
        /// The expression that starts at start: up to the first ; , or line end outside brackets and strings.
        /// </summary>
        private static string ReadExpression(string source, int start)
        {
            int depth = 0;
            int i = start;
            for (; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '"' || c == '\'' || c == '`')
                {
                    for (i++; i < source.Length && source[i] != c; i++)
                    {
                        if (source[i] == '\\')
                        {
                            i++;
                        }
                    }
                }
                else if (c == '(' || c == '[' || c == '{')
                {
                    depth++;
                }
                else if ((c == ')' || c == ']' || c == '}') && --depth < 0 || (c == ';' || c == ',' || c == '\n') && depth == 0)
                {
                    break;
                }
            }
            return source.Substring(start, i - start);
        }
    }
}
