using System;
using System.Windows;
using Configuration;

namespace GUI
{
    /// <summary>
    /// Gives every window and control the texts of the language chosen in the options.
    /// </summary>
    public class LanguageManager
    {
        /// <summary>
        /// Built by the static initializer, so Instance needs no locking.
        /// </summary>
        private static LanguageManager instance = new LanguageManager();

        public static LanguageManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Merges Languages/&lt;language&gt;.xaml into the given resources, English when that language has no dictionary.
        /// </summary>
        /// <param name="resources">The resources of the window or control.</param>
        public void SetLanguage(ResourceDictionary resources)
        {
            ResourceDictionary dictionary;
            // Setting Source loads the file at once, so a missing language throws here and English
            // is used instead; a missing English dictionary throws to the caller.
            try
            {
                dictionary = Load(ConfigurationManager.Instance.Language);
            }
            catch (Exception)
            {
                dictionary = Load("en");
            }

            resources.MergedDictionaries.Add(dictionary);
        }

        private static ResourceDictionary Load(string language)
        {
            // E.g. "de" gives /GUI;component/Languages/de.xaml.
            return new ResourceDictionary { Source = new Uri("/GUI;component/Languages/" + language + ".xaml", UriKind.Relative) };
        }
    }
}
