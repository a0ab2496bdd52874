using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DormeTec
{
    // Numer MRN zgloszenia celnego: 2 cyfry roku, 2 litery kraju, 13 liter lub cyfr i cyfra
    // kontrolna liczona jak w ISO 6346.
    internal static class Mrn
    {
        static readonly Regex Candidate = new Regex(@"(?<![A-Z0-9])\d{2}[A-Z]{2}[A-Z0-9]{13}\d(?![A-Z0-9])");

        // Szerokosci elementow (kreska, odstep, ...) symboli 0-105 kodu Code 128; "233111" to STOP.
        static readonly string[] Patterns = (
            "212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 " +
            "122231 113222 123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 " +
            "322112 322211 212123 212321 232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 " +
            "112133 112331 132131 113123 113321 133121 313121 211331 231131 213113 213311 213131 311123 311321 " +
            "331121 312113 312311 332111 314111 221411 431111 111224 111422 121124 121421 141122 141221 112214 " +
            "112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 111242 121142 121241 114212 " +
            "124112 124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 114311 411113 " +
            "411311 113141 114131 311141 411131 211412 211214 211232 233111").Split(' ');

        public static string Find(string pdf, out string how)
        {
            if (Ghostscript.Find() != null) return GsPdf.FindMrn(pdf, out how);
            string found = FromText(PdfPage.Load(pdf).Text());
            how = L.T(found != null ? "how_text" : "how_none");
            return found;
        }

        // Pierwszy poprawny MRN w tekscie albo null.
        public static string FromText(string text)
        {
            foreach (Match m in Candidate.Matches(text ?? ""))
                if (Valid(m.Value)) return m.Value;
            return null;
        }

        static bool Valid(string mrn)
        {
            int sum = 0;
            for (int i = 0; i < 17; i++) sum += Value(mrn[i]) << i;
            return sum % 11 % 10 == mrn[17] - '0';
        }

        // Cyfry maja swoja wartosc, litery od A=10 w gore z pominieciem wielokrotnosci 11.
        static int Value(char c)
        {
            if (char.IsDigit(c)) return c - '0';
            int value = 10;
            for (char letter = 'A'; letter < c; letter++) if (++value % 11 == 0) value++;
            return value;
        }

        // Odczyt kodu Code 128 z wierszy skanu (true = ciemny); pierwszy odczyt z poprawnym MRN.
        public static string FromRows(List<bool[]> rows)
        {
            foreach (bool[] row in rows)
            {
                List<int> runs = new List<int>();
                int first = Array.IndexOf(row, true);
                if (first < 0) continue;
                for (int x = first, length = 0; x < row.Length; x++)
                {
                    length++;
                    if (x + 1 == row.Length || row[x + 1] != row[x]) { runs.Add(length); length = 0; }
                }
                for (int start = 0; start + 6 <= runs.Count; start += 2)
                {
                    string mrn = FromText(Decode(runs, start));
                    if (mrn != null) return mrn;
                }
            }
            return null;
        }

        static int Symbol(List<int> runs, int at)
        {
            if (at + 6 > runs.Count) return -1;
            double module = 0;
            for (int i = 0; i < 6; i++) module += runs[at + i];
            return Array.IndexOf(Patterns, Pattern(runs, at, module / 11));
        }

        static string Pattern(List<int> runs, int at, double module)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 6; i++) sb.Append((int)Math.Max(1, Math.Min(4, Math.Round(runs[at + i] / module))));
            return sb.ToString();
        }

        // Symbole od startu do STOP, z suma kontrolna modulo 103; null gdy cos sie nie zgadza.
        static string Decode(List<int> runs, int at)
        {
            int start = Symbol(runs, at);
            if (start < 103 || start > 105) return null;
            List<int> values = new List<int>();
            for (at += 6; ; at += 6)
            {
                int symbol = Symbol(runs, at);
                if (symbol < 0) return null;
                if (symbol == 106) break;
                values.Add(symbol);
            }
            if (values.Count < 2) return null;
            int sum = start;
            for (int i = 0; i < values.Count - 1; i++) sum += (i + 1) * values[i];
            if (sum % 103 != values[values.Count - 1]) return null;
            StringBuilder text = new StringBuilder();
            int set = start - 103, shift = -1;
            for (int i = 0; i < values.Count - 1; i++)
            {
                int v = values[i], current = shift >= 0 ? shift : set;
                shift = -1;
                if (current == 2)
                {
                    if (v < 100) text.Append(v.ToString("00"));
                    else if (v == 100) set = 1;
                    else if (v == 101) set = 0;
                }
                else if (v < 96) text.Append((char)(current == 0 && v >= 64 ? v - 64 : v + 32));
                else if (v == 98) shift = 1 - current;
                else if (v == 99) set = 2;
                else if (v == 100 && current == 0) set = 1;
                else if (v == 101 && current == 1) set = 0;
            }
            return text.ToString();
        }
    }
}
