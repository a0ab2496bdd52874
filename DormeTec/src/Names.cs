using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace DormeTec
{
    // Wartosci znacznikow nazwy jednego pliku.
    internal class NameContext
    {
        public string JobId = "0";
        public string Document = "";
        public string Title;
        public string Author;
        public DateTime When = DateTime.Now;
        public int Number = 1;
        public int Id;
        public string Found;
        public string Search;
        public int PageCount = 1;
        public int PageNo = 1;
    }

    internal static class Names
    {
        static readonly Regex Token = new Regex("<[a-z]+>", RegexOptions.IgnoreCase);

        static string Value(string token, NameContext ctx)
        {
            switch (token.ToLowerInvariant())
            {
                case "<document>": return ctx.Document;
                case "<title>": return ctx.Title ?? "";
                case "<author>": return ctx.Author ?? "";
                case "<date>": return ctx.When.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                case "<time>": return ctx.When.ToString("HH-mm-ss", CultureInfo.InvariantCulture);
                case "<number>": return ctx.Number.ToString(CultureInfo.InvariantCulture);
                case "<id>": return ctx.Id.ToString(CultureInfo.InvariantCulture);
                case "<jobid>": return ctx.JobId;
                case "<found>": return ctx.Found ?? "";
                case "<search>": return ctx.Search ?? "";
                case "<pagecount>": return ctx.PageCount.ToString(CultureInfo.InvariantCulture);
                case "<pageno>": return ctx.PageNo.ToString(CultureInfo.InvariantCulture);
                default: return token;
            }
        }

        static string Fill(string pattern, NameContext ctx)
        {
            return Token.Replace(pattern, m => Value(m.Value, ctx));
        }

        // Nazwa pliku bez rozszerzenia; pusta nazwa przechodzi na nazwe dokumentu.
        public static string Build(string pattern, NameContext ctx)
        {
            string name = Util.SafeName(Fill(pattern ?? "", ctx), 200);
            return name.Length > 0 ? name : Util.SafeName(ctx.Document, 200);
        }

        // Sciezka folderu; czesci ze znacznikami staja sie bezpiecznymi nazwami.
        public static string Folder(string pattern, NameContext ctx)
        {
            return Regex.Replace(pattern, @"[^\\/]+", m => Token.IsMatch(m.Value) ? Util.SafeName(Fill(m.Value, ctx), 200) : m.Value);
        }

        public static bool Uses(string pattern, string token)
        {
            return pattern != null && pattern.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Stala czesc wzoru folderu: do ostatniego separatora przed pierwszym znacznikiem.
        public static string Fixed(string pattern)
        {
            Match m = Token.Match(pattern);
            if (!m.Success) return pattern;
            return pattern.Substring(0, Math.Max(0, pattern.Substring(0, m.Index).LastIndexOfAny(new[] { '\\', '/' })));
        }

        public static string ExistingFolder(string pattern)
        {
            for (string dir = Fixed(pattern); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
                if (Directory.Exists(dir)) return dir;
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        // Ostatni czlon sciezki dokumentu bez rozszerzenia.
        public static string FromPath(string document)
        {
            string name = document ?? "";
            name = name.Substring(name.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            int dot = name.LastIndexOf('.');
            return dot > 0 ? name.Substring(0, dot) : name;
        }
    }

    internal static class Presets
    {
        // Tworzy stala czesc folderu zapisu; bez rzucania bledu tylko go zapisuje w dzienniku.
        public static void Create(string folder, bool throwErrors)
        {
            try
            {
                string dir = Names.Fixed(folder);
                if (dir.Length > 0) Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                if (throwErrors) throw;
                Util.Log(AgentContext.LogFile, "Folder zapisu: " + ex.Message);
            }
        }
    }
}
