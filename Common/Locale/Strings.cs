/*
 * Builds a new key-to-text dictionary from up to three locale files on each InitLocalization call
 * and swaps it in under sLock. GetLocalizedString reads it under the same lock. Until the first
 * InitLocalization, and for any key no file defines, the key itself comes back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using BrilaLix.hyperDroid.Common;

namespace BrilaLix.hyperDroid.Locale
{
    /// <summary>
    /// Localized strings from the i18n.&lt;culture&gt;.txt files (key=value lines): the UI
    /// culture's file first, then its neutral language's, then en-US's.
    /// </summary>
    public static class Strings
    {
        private const string FallbackCulture = "en-US";
        private static readonly object sLock = new object();
        private static Dictionary<string, string> sStrings = new Dictionary<string, string>();

        public static void InitLocalization(string localePath)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            List<string> names = new List<string> { FallbackCulture };
            // For de-DE the files tried are en-US, de and de-DE. A neutral culture such as "de"
            // adds no parent, so only en-US and de are tried.
            if (!culture.IsNeutralCulture && culture.Parent != null && culture.Parent.Name != "")
            {
                names.Add(culture.Parent.Name);
            }
            names.Add(culture.Name);
            Dictionary<string, string> strings = new Dictionary<string, string>();
            // Later files override earlier ones, so the most specific culture wins.
            foreach (string name in names)
            {
                string file = Path.Combine(localePath, "i18n." + name + ".txt");
                // The invariant culture has an empty name and is skipped. A missing file is not an
                // error; its keys simply come from the earlier files.
                if (name == "" || !File.Exists(file))
                {
                    continue;
                }
                Logger.Info("Loading locale file {0}", file);
                Utils.ReadNameValueLines(file, strings);
            }
            lock (sLock)
            {
                // Readers see either the old set or the complete new one, never a half-loaded one.
                sStrings = strings;
            }
        }

        public static string GetLocalizedString(string key)
        {
            string value;
            lock (sLock)
            {
                // A null key returns null rather than throwing.
                return key != null && sStrings.TryGetValue(key, out value) ? value : key;
            }
        }
    }
}
