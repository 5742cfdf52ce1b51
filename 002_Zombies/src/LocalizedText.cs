/*
 * Loads a string table named after the current culture's two-letter language code from the given
 * directory. If that asset fails to load, it falls back to the "en" table. It then turns literal
 * backslash-n pairs into newlines and formats the game version into "about-text". The indexer
 * returns "TBD_" plus the key when the key is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Belvefen.Zombies
{
    public class LocalizedText
    {
        public Dictionary<string, string> StringsTable { get; protected set; }

        public string this[string key]
        {
            get
            {
                string value;
                if (!StringsTable.TryGetValue(key, out value))
                    value = "TBD_" + key;
                return value;
            }
        }

        private LocalizedText(ContentManager content, string directory, string language)
        {
            try
            {
                StringsTable = content.Load<Dictionary<string, string>>(string.Format("{0}/{1}", directory, language));
            }
            catch (ContentLoadException)
            {
                StringsTable = content.Load<Dictionary<string, string>>(directory + "/en");
            }

            // Keys are copied first because assigning through the indexer while enumerating Keys
            // can invalidate the enumerator.
            string[] keys = new string[StringsTable.Count];
            StringsTable.Keys.CopyTo(keys, 0);
            foreach (string key in keys)
                StringsTable[key] = StringsTable[key].Replace("\\n", "\n");

            // Requires an "about-text" entry; a table without one throws KeyNotFoundException
            // here.
            StringsTable["about-text"] = string.Format(StringsTable["about-text"], XnaGame.Version);
        }

        public static LocalizedText Load(ContentManager content, string directory)
        {
            return new LocalizedText(content, directory, CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
        }
    }
}
