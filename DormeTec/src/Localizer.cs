/*
 * Resolves a UI language and looks up translated strings from embedded resources. Use settles on a
 * known code, falling back to the registry setting and then the OS culture, and loads that table
 * plus a kept English table. T calls Use on first access, so no setup call is needed before
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace DormeTec
{
    internal static class Localizer
    {
        /// <summary>
        /// Parallel to NativeNames by index, so both arrays must be edited together.
        /// </summary>
        public static readonly string[] Codes = { "pl", "en", "cs", "da", "de", "es", "fr", "it", "ko", "hu", "nl", "no", "ro", "ru", "sl", "sk", "sv", "uk", "zh" };
        static readonly string[] NativeNames = { "Polski", "English (US)", "\u010ce\u0161tina", "Dansk", "Deutsch", "Espa\u00f1ol", "Fran\u00e7ais", "Italiano", "\ud55c\uad6d\uc5b4", "Magyar", "Nederlands", "Norsk", "Rom\u00e2n\u0103", "\u0420\u0443\u0441\u0441\u043a\u0438\u0439", "Sloven\u0161\u010dina", "Sloven\u010dina", "Svenska", "\u0423\u043a\u0440\u0430\u0457\u043d\u0441\u044c\u043a\u0430", "\u7b80\u4f53\u4e2d\u6587" };
        static Dictionary<string, string> texts;
        static Dictionary<string, string> english;
        private static string current = "en";

        public static string Current { get { return current; } }

        public static string Name(string code)
        {
            int i = Array.IndexOf(Codes, code);
            // Unknown codes, null included, come back unchanged as their own display name.
            return i >= 0 ? NativeNames[i] : code;
        }
        public static bool Known(string code) { return code != null && Array.IndexOf(Codes, code) >= 0; }

        // Jezyk maszyny z rejestru
        public static string MachineLanguage()
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\PRINT-PDF-RemoteAdmin.pl"))
            {
                string v = k == null ? null : k.GetValue("Language") as string;
                // A missing key or unlisted value falls through to the OS culture.
                if (Known(v)) return v;
            }
            return SystemLanguage();
        }

        public static string SystemLanguage()
        {
            string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Both Norwegian variants map to the single "no" entry; anything unlisted becomes
            // English.
            if (code == "nb" || code == "nn") code = "no";
            return Known(code) ? code : "en";
        }

        public static void Use(string code)
        {
            if (!Known(code)) code = MachineLanguage();
            // English loads once and stays as the fallback across later Use calls.
            if (english == null) english = Load("en");
            texts = Load(code);
            current = code;
        }

        public static string T(string key, params object[] args)
        {
            // An empty code makes Use resolve the machine language.
            if (texts == null) Use("");
            string s;
            // Lookup order is current table, then English, then the key itself. Formatting runs
            // only when arguments are given, so braces in plain texts stay untouched.
            if (!texts.TryGetValue(key, out s) && !english.TryGetValue(key, out s)) s = key;
            return args == null || args.Length == 0 ? s : string.Format(s, args);
        }

        static Dictionary<string, string> Load(string code)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(code + ".txt"))
            {
                // A missing resource yields an empty table, leaving lookups to English.
                if (s == null) return d;
                using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        int i = line.IndexOf('=');
                        // Splits at the first '=', so values may contain '='; lines lacking one or
                        // starting with it are skipped, and a repeated key keeps its last value.
                        if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
                    }
                }
            }
            return d;
        }
    }
}
