using System;
using System.IO;
using System.Text;

namespace DormeTec
{
    static class Util
    {
        static readonly object Sync = new object();
        static readonly char[] Invalid = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        // Dopisuje wiersz z data; blad zapisu dziennika nigdy nie przerywa pracy.
        public static void Log(string file, string message)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch (Exception) { }
        }

        // Nazwa pliku dozwolona w Windows: znaki zabronione zamienione na '_', najwyzej max znakow.
        public static string SafeName(string text, int max)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text ?? "") sb.Append(c < 32 || Array.IndexOf(Invalid, c) >= 0 ? '_' : c);
            string name = sb.ToString().Trim();
            return name.Length > max ? name.Substring(0, max).Trim() : name;
        }
    }
}
