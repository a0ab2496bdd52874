/*
 * Translates interface text and picks the language shared by all accounts. Use loads the English
 * table once, then the chosen language from embedded key=value resources. An unknown code falls
 * back to the registry choice and then the system UI language. T looks a key up in the current
 * table, then in English, then returns the key itself, and formats the result with any arguments.
 * The first T call loads the language if Use has not run.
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
    // Interfejs dostepny w 19 jezykach. Teksty sa w zasobach <kod>.txt
    // (wiersze klucz=wartosc).
    internal static class L
    {
        // Kolejnosc listy jezykow w programie.
        public static readonly string[] Codes = { "pl", "en", "cs", "da", "de", "es",
            "fr", "it", "ko", "hu", "nl", "no", "ro", "ru", "sl", "sk", "sv", "uk", "zh" };
        // Wyswietlane zawsze po ojczyznie, niezaleznie od biezacego jezyka.
        private static readonly string[] NativeNames = { "Polski", "English (US)", "Čeština",
            "Dansk", "Deutsch", "Español", "Français", "Italiano", "한국어", "Magyar",
            "Nederlands", "Norsk", "Română", "Русский", "Slovenščina", "Slovenčina",
            "Svenska", "Українська", "简体中文" };

        /// <summary>
        /// Table for the current language. It is null until Use runs, which T takes as the signal
        /// to load.
        /// </summary>
        private static Dictionary<string, string> texts;
        /// <summary>
        /// English table, loaded once and consulted for keys missing from the current language.
        /// </summary>
        private static Dictionary<string, string> english;
        /// <summary>
        /// Stays en until Use is called.
        /// </summary>
        private static string current = "en";

        public static string Current { get { return current; } }

        public static string Name(string code)
        {
            // Relies on NativeNames listing its 19 names in the same order as Codes. An unknown
            // code is returned as it is.
            int i = Array.IndexOf(Codes, code);
            return i < 0 ? code : NativeNames[i];
        }

        public static bool Known(string code)
        {
            return code != null && Array.IndexOf(Codes, code) >= 0;
        }

        // Jezyk ustawiony przez instalator (i zmieniany tym programem) jest wspolny
        // dla wszystkich kont. Bez niego - jezyk systemu komputera.
        public static string MachineLanguage()
        {
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\PRINT-PDF-RemoteAdmin.pl"))
            {
                // A missing key, a missing value or a non-string value all give null, which Known
                // rejects.
                var code = key == null ? null : key.GetValue("Language") as string;
                if (Known(code)) return code;
            }
            return SystemLanguage();
        }

        public static string SystemLanguage()
        {
            var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Both Norwegian written forms map to the single no entry.
            if (code == "nb" || code == "nn") code = "no";
            return Known(code) ? code : "en";
        }

        public static void Use(string code)
        {
            // Null, empty or unlisted codes fall back to the machine language, which always
            // returns a listed code.
            if (!Known(code)) code = MachineLanguage();
            if (english == null) english = Load("en");
            texts = Load(code);
            current = code;
        }

        public static string T(string key, params object[] args)
        {
            // The first call loads the machine language, since an empty code is never known.
            if (texts == null) Use("");
            string value;
            if (!texts.TryGetValue(key, out value) && !english.TryGetValue(key, out value))
                value = key;
            // string.Format runs only when arguments are passed, so braces in a text without
            // arguments come back unchanged.
            return args == null || args.Length == 0 ? value : string.Format(value, args);
        }

        private static Dictionary<string, string> Load(string code)
        {
            var result = new Dictionary<string, string>();
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(code + ".txt"))
            {
                // A missing resource yields an empty table, so lookups fall through to English or
                // to the key.
                if (stream == null) return result;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int at = line.IndexOf('=');
                        // Splits at the first '=', so values may contain '='. Lines without one,
                        // or starting with it, are skipped, and a repeated key keeps its last
                        // value.
                        if (at > 0) result[line.Substring(0, at)] = line.Substring(at + 1);
                    }
                }
            }
            return result;
        }
    }
}
