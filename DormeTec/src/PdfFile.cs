using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DormeTec
{
    // Odczyt i dopisanie obiektow PDF. Zapis zostawia oryginalne bajty bez zmian i dopisuje
    // nowe obiekty z wlasna tablica xref. Strumienie obiektow i szyfrowanie nie sa obslugiwane.
    internal class PdfFile
    {
        internal class Page
        {
            public int Number;
            public double[] Box;
            public int Rotate;
            public Dictionary<string, string> Resources;
            public Dictionary<string, string> Body;
        }

        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        static readonly Regex Reference = new Regex(@"^(\d+)\s+\d+\s+R$");
        static readonly Regex Section = new Regex(@"\G\s*(\d+)\s+(\d+)[ \t]*[\r\n]+");
        static readonly Regex Entry = new Regex(@"\G\s*(\d{10})\s+(\d{5})\s+([nf])");
        static readonly Regex Head = new Regex(@"\G\s*(\d+)\s+(\d+)\s+obj\b");

        readonly byte[] data;
        readonly string text;
        readonly Dictionary<int, int> offsets = new Dictionary<int, int>();
        readonly Dictionary<int, int> generations = new Dictionary<int, int>();
        readonly SortedDictionary<int, byte[]> added = new SortedDictionary<int, byte[]>();
        readonly Dictionary<string, string> trailer;
        readonly int lastXref;
        int size;

        public PdfFile(string path)
        {
            data = File.ReadAllBytes(path);
            text = Latin1.GetString(data);
            if (text.Contains("/ObjStm")) throw new NotSupportedException("PDF ze strumieniami obiektow.");
            int start = text.LastIndexOf("startxref", StringComparison.Ordinal);
            if (start < 0) throw new InvalidDataException("Brak tablicy xref.");
            lastXref = int.Parse(Regex.Match(text.Substring(start + 9), @"\d+").Value, CultureInfo.InvariantCulture);
            for (int xref = lastXref, hops = 0; xref > 0 && hops < 100; hops++)
            {
                Dictionary<string, string> section = ReadXref(xref);
                if (trailer == null) trailer = section;
                if (section.ContainsKey("/Encrypt")) throw new NotSupportedException("PDF zaszyfrowany.");
                if (section.ContainsKey("/XRefStm")) throw new NotSupportedException("PDF ze strumieniem xref.");
                string prev;
                xref = section.TryGetValue("/Prev", out prev) ? (int)Number(prev) : 0;
            }
            size = trailer.ContainsKey("/Size") ? (int)Number(trailer["/Size"]) : 0;
            foreach (int number in offsets.Keys) size = Math.Max(size, number + 1);
        }

        Dictionary<string, string> ReadXref(int at)
        {
            if (at >= text.Length || string.CompareOrdinal(text, at, "xref", 0, 4) != 0)
                throw new NotSupportedException("PDF ze strumieniem xref.");
            int i = at + 4;
            Match m;
            while ((m = Section.Match(text, i)).Success)
            {
                i = m.Index + m.Length;
                int first = int.Parse(m.Groups[1].Value), count = int.Parse(m.Groups[2].Value);
                for (int n = 0; n < count; n++)
                {
                    Match e = Entry.Match(text, i);
                    if (!e.Success) throw new InvalidDataException("Uszkodzona tablica xref.");
                    i = e.Index + e.Length;
                    // Sekcje nowsze sa czytane najpierw i maja pierwszenstwo.
                    if (e.Groups[3].Value == "n" && !offsets.ContainsKey(first + n))
                    {
                        offsets[first + n] = int.Parse(e.Groups[1].Value);
                        generations[first + n] = int.Parse(e.Groups[2].Value);
                    }
                }
            }
            i = Ws(text, i);
            if (string.CompareOrdinal(text, i, "trailer", 0, 7) != 0) throw new InvalidDataException("Brak trailer.");
            int end;
            return ParseDict(text, i + 7, out end);
        }

        public List<Page> Pages()
        {
            List<Page> pages = new List<Page>();
            Walk(Dict(trailer["/Root"])["/Pages"], null, null, null, pages, 0);
            return pages;
        }

        void Walk(string node, string box, string rotate, string resources, List<Page> pages, int depth)
        {
            if (depth > 50) throw new InvalidDataException("Zbyt gleboka lista stron.");
            Dictionary<string, string> dict = Dict(node);
            string value;
            if (dict.TryGetValue("/MediaBox", out value)) box = value;
            if (dict.TryGetValue("/Rotate", out value)) rotate = value;
            if (dict.TryGetValue("/Resources", out value)) resources = value;
            if (dict.TryGetValue("/Kids", out value))
            {
                foreach (string kid in Items(Resolve(value))) Walk(kid, box, rotate, resources, pages, depth + 1);
                return;
            }
            Match m = Reference.Match(node.Trim());
            if (!m.Success || box == null) throw new InvalidDataException("Nieprawidlowa strona.");
            Page page = new Page();
            page.Number = int.Parse(m.Groups[1].Value);
            page.Box = Items(Resolve(box)).ConvertAll(b => Number(Resolve(b))).ToArray();
            page.Rotate = rotate == null ? 0 : (int)Number(Resolve(rotate));
            page.Resources = resources == null ? new Dictionary<string, string>() : Dict(resources);
            page.Body = dict;
            pages.Add(page);
        }

        public int Add(string head, byte[] stream)
        {
            int number = size++;
            using (MemoryStream o = new MemoryStream())
            {
                Write(o, head + " /Length " + stream.Length + " >>\nstream\n");
                o.Write(stream, 0, stream.Length);
                Write(o, "\nendstream");
                added[number] = o.ToArray();
            }
            return number;
        }

        public void Replace(int number, string content)
        {
            added[number] = Latin1.GetBytes(content);
        }

        // Slownik z tekstu "<<...>>" albo z obiektu wskazanego przez "N 0 R".
        public Dictionary<string, string> Dict(string value)
        {
            int end;
            return ParseDict(Resolve(value), 0, out end);
        }

        public static string Text(Dictionary<string, string> dict)
        {
            StringBuilder sb = new StringBuilder("<<");
            foreach (KeyValuePair<string, string> item in dict) sb.Append(' ').Append(item.Key).Append(' ').Append(item.Value);
            return sb.Append(" >>").ToString();
        }

        // Odwolania do tresci strony jako "a 0 R b 0 R"; /Contents moze byc odwolaniem, tablica
        // albo odwolaniem do tablicy.
        public string References(Dictionary<string, string> body)
        {
            string contents;
            if (!body.TryGetValue("/Contents", out contents)) return "";
            contents = contents.Trim();
            if (Reference.IsMatch(contents) && !Resolve(contents).StartsWith("[")) return contents;
            return string.Join(" ", Items(Resolve(contents)));
        }

        public void Save(string path)
        {
            using (MemoryStream o = new MemoryStream())
            {
                o.Write(data, 0, data.Length);
                if (data.Length > 0 && data[data.Length - 1] != '\n') Write(o, "\n");
                Dictionary<int, long> at = new Dictionary<int, long>();
                foreach (KeyValuePair<int, byte[]> item in added)
                {
                    at[item.Key] = o.Position;
                    Write(o, item.Key + " " + Generation(item.Key) + " obj\n");
                    o.Write(item.Value, 0, item.Value.Length);
                    Write(o, "\nendobj\n");
                }
                long xref = o.Position;
                StringBuilder sb = new StringBuilder("xref\n");
                foreach (KeyValuePair<int, long> item in at)
                    sb.Append(item.Key).Append(" 1\n").Append(item.Value.ToString("D10")).Append(' ')
                        .Append(Generation(item.Key).ToString("D5")).Append(" n \n");
                sb.Append("trailer\n<< /Size ").Append(size).Append(" /Root ").Append(trailer["/Root"]);
                if (trailer.ContainsKey("/Info")) sb.Append(" /Info ").Append(trailer["/Info"]);
                sb.Append(" /Prev ").Append(lastXref).Append(" >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
                Write(o, sb.ToString());
                File.WriteAllBytes(path, o.ToArray());
            }
        }

        // Zdekodowane dane strumienia (FlateDecode albo bez filtra).
        public byte[] Data(string reference)
        {
            int start = Start(reference);
            int end;
            Dictionary<string, string> dict = ParseDict(text, start, out end);
            end = Ws(text, end);
            if (string.CompareOrdinal(text, end, "stream", 0, 6) != 0) throw new InvalidDataException("Brak strumienia.");
            end += 6;
            if (text[end] == '\r') end++;
            if (text[end] == '\n') end++;
            int length = (int)Number(Resolve(dict["/Length"]));
            byte[] raw = new byte[Math.Min(length, data.Length - end)];
            Array.Copy(data, end, raw, 0, raw.Length);
            string filter;
            if (!dict.TryGetValue("/Filter", out filter)) return raw;
            filter = Resolve(filter).Trim('[', ']', ' ');
            if (filter == "/FlateDecode") return PdfPage.Inflate(raw);
            throw new NotSupportedException("Filtr " + filter);
        }

        int Generation(int number)
        {
            int g;
            return generations.TryGetValue(number, out g) ? g : 0;
        }

        int Start(string reference)
        {
            Match r = Reference.Match(reference.Trim());
            int offset;
            if (!r.Success || !offsets.TryGetValue(int.Parse(r.Groups[1].Value), out offset))
                throw new InvalidDataException("Brak obiektu " + reference);
            Match m = Head.Match(text, offset);
            if (!m.Success) throw new InvalidDataException("Uszkodzony obiekt " + reference);
            return m.Index + m.Length;
        }

        // Wartosc bezposrednia: odwolania "N 0 R" sa zastepowane tekstem obiektu.
        public string Resolve(string value)
        {
            for (int hops = 0; hops < 20 && Reference.IsMatch(value.Trim()); hops++)
            {
                int number = int.Parse(Reference.Match(value.Trim()).Groups[1].Value);
                byte[] changed;
                if (added.TryGetValue(number, out changed)) { value = Latin1.GetString(changed); continue; }
                int start = Ws(text, Start(value));
                value = text.Substring(start, Value(text, start) - start);
            }
            return value.Trim();
        }

        internal static List<string> Items(string array)
        {
            List<string> items = new List<string>();
            int i = Ws(array, 0);
            if (i < array.Length && array[i] == '[') i++;
            while ((i = Ws(array, i)) < array.Length && array[i] != ']')
            {
                int end = Value(array, i);
                items.Add(array.Substring(i, end - i));
                i = end;
            }
            return items;
        }

        internal static double Number(string value)
        {
            return double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        static Dictionary<string, string> ParseDict(string s, int i, out int end)
        {
            i = Ws(s, i);
            if (string.CompareOrdinal(s, i, "<<", 0, 2) != 0) throw new InvalidDataException("Oczekiwano slownika.");
            Dictionary<string, string> dict = new Dictionary<string, string>();
            for (i = Ws(s, i + 2); i < s.Length && s[i] != '>'; i = Ws(s, i))
            {
                int key = Value(s, i);
                int start = Ws(s, key);
                int stop = Value(s, start);
                dict[s.Substring(i, key - i)] = s.Substring(start, stop - start);
                i = stop;
            }
            if (i >= s.Length) throw new InvalidDataException("Niedokonczony slownik.");
            end = i + 2;
            return dict;
        }

        static bool Delimiter(char c) { return "()<>[]{}/%".IndexOf(c) >= 0 || White(c); }

        static bool White(char c) { return c == ' ' || c == '\n' || c == '\r' || c == '\t' || c == '\f' || c == '\0'; }

        // Pomija biale znaki i komentarze.
        internal static int Ws(string s, int i)
        {
            while (i < s.Length)
            {
                if (White(s[i])) i++;
                else if (s[i] == '%') while (i < s.Length && s[i] != '\n' && s[i] != '\r') i++;
                else break;
            }
            return i;
        }

        // Koniec jednej wartosci zaczynajacej sie w i: slownik, tablica, napis, nazwa, liczba
        // (z "N G R" jako jedna wartoscia) albo operator.
        internal static int Value(string s, int i)
        {
            char c = s[i];
            if (c == '<' && i + 1 < s.Length && s[i + 1] == '<')
            {
                for (i = Ws(s, i + 2); i < s.Length && s[i] != '>'; i = Ws(s, Value(s, i))) { }
                return Math.Min(s.Length, i + 2);
            }
            if (c == '[')
            {
                for (i = Ws(s, i + 1); i < s.Length && s[i] != ']'; i = Ws(s, Value(s, i))) { }
                return Math.Min(s.Length, i + 1);
            }
            if (c == '<') { int e = s.IndexOf('>', i); return e < 0 ? s.Length : e + 1; }
            if (c == '(')
            {
                int depth = 0;
                for (; i < s.Length; i++)
                {
                    if (s[i] == '\\') i++;
                    else if (s[i] == '(') depth++;
                    else if (s[i] == ')' && --depth == 0) return i + 1;
                }
                return s.Length;
            }
            int end = i + 1;
            while (end < s.Length && !Delimiter(s[end])) end++;
            if (c == '>' || c == ']' || c == ')' || c == '{' || c == '}') return i + 1;
            // "N G R": numer i generacja obiektu z litera R to jedna wartosc.
            Match m = Regex.Match(s.Substring(end, Math.Min(24, s.Length - end)), @"^\s+\d+\s+R(?![^()<>\[\]{}/%\s])");
            if (m.Success && Regex.IsMatch(s.Substring(i, end - i), @"^\d+$")) return end + m.Length;
            return end;
        }

        static void Write(Stream o, string s)
        {
            byte[] b = Latin1.GetBytes(s);
            o.Write(b, 0, b.Length);
        }
    }
}
