/*
 * Wraps Ghostscript command lines to turn spooled PostScript into PDF, rewrite a PDF or cut out
 * one page, extract text, count pages and look for an MRN on the first page. Each operation first
 * copies its input to a uniquely named file in the temp folder, runs Ghostscript on that copy,
 * checks or reads the output there, and deletes every temp file in a finally block. Conversion and
 * rewriting share the pdfwrite settings in WritePdf. FindMrn falls back from text extraction to a
 * grayscale raster that TopRows and Word read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace DormeTec
{
    internal static class GsPdf
    {
        /// <summary>
        /// The PostScript is stripped of wrapper bytes first; a missing or empty output raises
        /// InvalidOperationException, and target is overwritten only after the check passes.
        /// </summary>
        public static void Convert(string source, string target)
        {
            string ps = Temp(".ps");
            string pdf = Temp(".pdf");
            try
            {
                CleanPostScript(source, ps);
                WritePdf(ps, pdf, "");
                if (!File.Exists(pdf) || new FileInfo(pdf).Length == 0)
                    throw new InvalidOperationException("Ghostscript nie utworzyl pliku PDF.");
                File.Copy(pdf, target, true);
            }
            finally
            {
                Remove(ps); Remove(pdf);
            }
        }

        public static void ExtractPage(string source, string target, int page)
        {
            // Setting FirstPage and LastPage to the same number keeps exactly that one page.
            Copy(source, target, " -dFirstPage=" + page + " -dLastPage=" + page);
        }

        public static void Rewrite(string source, string target)
        {
            Copy(source, target, "");
        }

        /// <summary>
        /// pages is appended verbatim to the command, so a non-empty value must start with a space,
        /// as the string from ExtractPage does.
        /// </summary>
        static void Copy(string source, string target, string pages)
        {
            string copy = Temp(".pdf");
            string output = Temp(".pdf");
            try
            {
                File.Copy(source, copy, true);
                WritePdf(copy, output, pages);
                if (!File.Exists(output) || new FileInfo(output).Length == 0)
                    throw new InvalidOperationException("Ghostscript nie zapisal pliku PDF.");
                File.Copy(output, target, true);
            }
            finally
            {
                Remove(copy); Remove(output);
            }
        }

        public static string Text(string pdf)
        {
            string copy = Temp(".pdf");
            string txt = Temp(".txt");
            try
            {
                File.Copy(pdf, copy, true);
                // Only the first 20 pages are turned into text by the txtwrite device, and the
                // result is read back as UTF-8.
                Ghostscript.Run("-dNOPAUSE -dBATCH -dSAFER -q -dLastPage=20 -sDEVICE=txtwrite " +
                    "-sOutputFile=\"" + txt + "\" \"" + copy + "\"");
                return File.ReadAllText(txt, Encoding.UTF8);
            }
            finally
            {
                Remove(copy); Remove(txt);
            }
        }

        public static int PageCount(string pdf)
        {
            string copy = Temp(".pdf");
            try
            {
                File.Copy(pdf, copy, true);
                // Unlike the other calls, this one leaves out -q and returns the log. The last
                // page number in "Processing pages 1 through N" is the count, and a log without
                // that line raises InvalidOperationException.
                string log = Ghostscript.Run("-dNOPAUSE -dBATCH -dSAFER -sDEVICE=nullpage \"" + copy + "\"");
                Match m = Regex.Match(log, @"Processing pages \d+ through (\d+)");
                if (!m.Success)
                    throw new InvalidOperationException("Ghostscript nie podal liczby stron.");
                return int.Parse(m.Groups[1].Value);
            }
            finally
            {
                Remove(copy);
            }
        }

        static void WritePdf(string input, string output, string pages)
        {
            // The PostScript after -c sets an empty NeverEmbed list before the input after -f is
            // read, and together with EmbedAllFonts this asks for all fonts to be embedded. Images
            // are Flate-compressed instead of filtered automatically, and pages are left
            // unrotated.
            Ghostscript.Run("-dNOPAUSE -dBATCH -dSAFER -q -sDEVICE=pdfwrite -dCompatibilityLevel=1.4" +
                " -dEmbedAllFonts=true -dSubsetFonts=true -dCompressFonts=true" +
                " -dDetectDuplicateImages=true" +
                " -dAutoRotatePages=/None -dTransferFunctionInfo=/Apply" +
                " -dAutoFilterColorImages=false -dColorImageFilter=/FlateEncode" +
                " -dAutoFilterGrayImages=false -dGrayImageFilter=/FlateEncode" +
                pages + " -sOutputFile=\"" + output + "\"" +
                " -c \"<</NeverEmbed [ ]>> setdistillerparams\"" +
                " -f \"" + input + "\"");
        }

        public static bool IsFromGhostscript(string pdf)
        {
            // The whole file is decoded with PdfFile.Latin1 and searched for the word Ghostscript
            // anywhere in it.
            string body = PdfFile.Latin1.GetString(File.ReadAllBytes(pdf));
            return body.Contains("Ghostscript");
        }

        public static string FindMrn(string pdf, out string how)
        {
            string copy = Temp(".pdf");
            string txt = Temp(".txt");
            string pgm = Temp(".pgm");
            try
            {
                File.Copy(pdf, copy, true);
                // Only page 1 is examined. Its text is tried first; if that yields nothing, a 400
                // dpi grayscale raster is made and its top quarter goes to Mrn.FromRows. how is
                // set from L.T with the key of the step that succeeded, or "how_none".
                string run = "-dNOPAUSE -dBATCH -dSAFER -q -dFirstPage=1 -dLastPage=1 ";
                Ghostscript.Run(run + "-sDEVICE=txtwrite -sOutputFile=\"" + txt + "\" \"" + copy + "\"");
                string found = Mrn.FromText(File.ReadAllText(txt, Encoding.UTF8));
                if (found != null) { how = L.T("how_text"); return found; }

                Ghostscript.Run(run + "-sDEVICE=pgmraw -r400 " +
                    "-sOutputFile=\"" + pgm + "\" \"" + copy + "\"");
                found = Mrn.FromRows(TopRows(pgm, 0.25));
                if (found != null) { how = L.T("how_barcode"); return found; }

                how = L.T("how_none");
                return null;
            }
            finally
            {
                Remove(copy); Remove(txt); Remove(pgm);
            }
        }

        static void CleanPostScript(string source, string target)
        {
            // A "%!" header found after offset 0 and within the first 4096 characters drops
            // everything before it. A "\x1B%-12345X" sequence within the last 4096 characters,
            // plus any 0x04 characters before it, is cut from the end. Example: a header at 150
            // and the sequence 20 from the end keep characters 150 through length-21.
            string text = PdfFile.Latin1.GetString(File.ReadAllBytes(source));
            int start = 0, end = text.Length;
            int header = text.IndexOf("%!", StringComparison.Ordinal);
            if (header > 0 && header <= 4096) start = header;
            int eoi = text.LastIndexOf("\x1B%-12345X", StringComparison.Ordinal);
            if (eoi > start && text.Length - eoi <= 4096) end = eoi;
            while (end > start && text[end - 1] == '\x04') end--;
            File.WriteAllBytes(target, PdfFile.Latin1.GetBytes(text.Substring(start, end - start)));
        }

        /// <summary>
        /// Reads a binary PGM (P5) and returns every sixth row from the top fraction part of the
        /// image as booleans, true for pixels darker than 128. Example: height 4000 and part 0.25
        /// give limit 1000 and rows 0, 6, ..., 996, which is 167 rows. A stream that ends early
        /// returns the rows read so far.
        /// </summary>
        static List<bool[]> TopRows(string file, double part)
        {
            List<bool[]> rows = new List<bool[]>();
            using (FileStream s = File.OpenRead(file))
            {
                if (Word(s) != "P5") throw new InvalidDataException("Nieznany format obrazu.");
                int width = int.Parse(Word(s));
                int height = int.Parse(Word(s));
                // The maximum gray value is read and ignored; the pixel data is taken as one byte
                // per pixel.
                Word(s);
                byte[] pixel = new byte[width];
                int limit = (int)(height * part);
                for (int y = 0; y < limit; y++)
                {
                    int got = 0;
                    // Read may return fewer bytes than asked, so each row is filled in a loop.
                    // Every row is read, even one that is skipped, so the stream stays aligned to
                    // row starts.
                    while (got < width) { int n = s.Read(pixel, got, width - got); if (n <= 0) return rows; got += n; }
                    if (y % 6 != 0) continue;
                    bool[] row = new bool[width];
                    for (int x = 0; x < width; x++) row[x] = pixel[x] < 128;
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Returns the next whitespace-separated header token, skipping '#' comments that begin
        /// where a token would start. It consumes the single whitespace byte after the token, which
        /// after the fourth header field leaves the stream at the first pixel byte. It returns ""
        /// at the end of the stream.
        /// </summary>
        static string Word(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            int c;
            while ((c = s.ReadByte()) >= 0)
            {
                if (c == '#' && sb.Length == 0) { while (c >= 0 && c != '\n') c = s.ReadByte(); continue; }
                if (char.IsWhiteSpace((char)c)) { if (sb.Length > 0) break; continue; }
                sb.Append((char)c);
            }
            return sb.ToString();
        }

        static string Temp(string extension)
        {
            // A new GUID on each call gives every operation its own files.
            return Path.Combine(Path.GetTempPath(), "dormetec-" + Guid.NewGuid().ToString("N") + extension);
        }

        static void Remove(string file)
        {
            // Deletion errors are swallowed, so cleanup in a finally block cannot replace an
            // exception already in flight.
            try { if (File.Exists(file)) File.Delete(file); } catch { }
        }

    }
}
