/*
 * Looks up a value in a PDF from a list of search terms. Find tries each semicolon-separated term
 * in order and returns the first value found, sending the term "MRN" to Mrn.Find and every other
 * term to After. After finds the label in the extracted text, and Take cuts out the value that
 * follows the label on the same line or sits below it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DormeTec
{
    static class Content
    {
        public static string Find(string pdf, string searches, bool wholeLine, out string term)
        {
            string text = null;
            // Terms are tried in the order given and the first hit wins; term reports the trimmed
            // term that matched, or "" when none did.
            foreach (string raw in searches.Split(';'))
            {
                term = raw.Trim();
                if (term.Length == 0) continue;
                string found;
                if (string.Equals(term, "MRN", StringComparison.OrdinalIgnoreCase))
                {
                    string how;
                    found = Mrn.Find(pdf, out how);
                }
                else
                {
                    // The text is extracted lazily and only once, with Ghostscript when it is
                    // found and with PdfPage otherwise, so a list holding only "MRN" never
                    // extracts it.
                    if (text == null)
                        text = Ghostscript.Find() != null ? GsPdf.Text(pdf) : PdfPage.Load(pdf).Text();
                    found = After(text, term, wholeLine);
                }
                if (found != null) return found;
            }
            term = "";
            return null;
        }

        public static string After(string text, string term, bool wholeLine)
        {
            StringBuilder pattern = new StringBuilder();
            foreach (string part in term.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (pattern.Length > 0) pattern.Append("\\s+");
                pattern.Append(Regex.Escape(part));
            }
            // Example: term "Nr ref" gives (?<![\p{L}\p{N}])Nr\s+ref(?!\p{L}), so any run of
            // whitespace may separate the words, the label cannot start inside a word, and it may
            // be followed by a digit but not by a letter. A non-empty term is required; Find never
            // passes an empty one.
            if (char.IsLetterOrDigit(term[0])) pattern.Insert(0, @"(?<![\p{L}\p{N}])");

            if (char.IsLetterOrDigit(term[term.Length - 1])) pattern.Append(@"(?!\p{L})");
            Regex re = new Regex(pattern.ToString(), RegexOptions.IgnoreCase);

            string[] lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                foreach (Match m in re.Matches(lines[i]))
                {
                    // Each match of the label is tried in turn, first looking for a value in the
                    // rest of its own line.
                    string rest = lines[i].Substring(m.Index + m.Length);
                    string hit = Take(rest, wholeLine);
                    if (hit != null) return hit;

                    // Wartosc moze lezec pod etykieta, w jednej z trzech kolejnych niepustych linii.
                    for (int j = i + 1; j < lines.Length && j <= i + 3; j++)
                    {
                        if (lines[j].Trim().Length == 0) continue;
                        // Chunks are words joined by single spaces; the first chunk ending past
                        // three characters before the label's column is used, and only the first
                        // non-blank line below is examined, whether or not it yields a value.
                        foreach (Match v in Regex.Matches(lines[j], @"\S+(?: \S+)*"))
                            if (v.Index + v.Length > m.Index - 3)
                            {
                                hit = Take(v.Value, wholeLine);
                                if (hit == null) break;
                                return hit;
                            }
                        break;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Example: ": 12345 abc." gives "12345", or "12345 abc" with wholeLine, where only a tab
        /// or two or more whitespace characters end the value. Results are capped at 100 characters
        /// and rejected as null when they hold no letter or digit.
        /// </summary>
        static string Take(string rest, bool wholeLine)
        {
            string value = rest.TrimStart(' ', '\t', ':', '=', '#', '.', '-', '–', '_', '|', '/', '\\');
            Match pad = Regex.Match(value, wholeLine ? @"\s{2,}|\t" : @"\s");
            if (pad.Success)
                value = value.Substring(0, pad.Index);
            value = value.Trim().TrimEnd('.', ',', ';', ':', ')', ']', '|');
            if (value.Length > 100) value = value.Substring(0, 100).Trim();
            return Regex.IsMatch(value, @"[\p{L}\p{N}]") ? value : null;
        }
    }
}
