using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;

namespace Nick.Shared
{
    // The plug-in's words: an embedded file for each language (English.txt, ...) of key = text lines, added to the
    // game's words while the plug-in is loaded.
    public static class Translations
    {
        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>();

        /// <summary>
        /// Reads the file of the game's language, or English where there is none.
        /// </summary>
        public static void Load(BaseUnityPlugin plugin)
        {
            Assembly assembly = plugin.GetType().Assembly;
            Stream stream = assembly.GetManifestResourceStream(Localization.instance.GetSelectedLanguage() + ".txt")
                ?? assembly.GetManifestResourceStream("English.txt");
            using (StreamReader reader = new StreamReader(stream))
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim(), text = line.Substring(eq + 1).Trim();
                    Words[key] = text;
                    Localization.instance.AddWord(key, text);
                }
        }

        public static string T(string key)
        {
            return Words.TryGetValue(key, out string text) ? text : key;
        }

        public static void Unload()
        {
            foreach (string key in Words.Keys) Localization.instance.RemoveWord(key);
            Words.Clear();
        }
    }
}
