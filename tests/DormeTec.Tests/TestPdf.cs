using System.Collections.Generic;
using System.IO;
using System.Text;

// Writes small PDFs for the tests: a page for each entry, its text lines drawn in Helvetica.
static class TestPdf
{
    public static string Write(string path, int rotate, params string[][] pages)
    {
        List<string> objects = new List<string>();
        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
        StringBuilder kids = new StringBuilder();
        for (int i = 0; i < pages.Length; i++) kids.Append(4 + 2 * i).Append(" 0 R ");
        objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Length + " /MediaBox [0 0 595 842] /Rotate " + rotate + " >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        for (int i = 0; i < pages.Length; i++)
        {
            StringBuilder text = new StringBuilder("BT /F1 12 Tf 14 TL 72 760 Td\n");
            // A tab in a line moves on to a column further right.
            foreach (string line in pages[i]) text.Append("(").Append(line.Replace("\t", ") Tj 300 0 Td (")).Append(") Tj ").Append(line.Contains("\t") ? "-300 0 Td " : "").Append("T*\n");
            text.Append("ET\n0 0 1 RG 72 700 m 300 700 l S\n");
            objects.Add("<< /Type /Page /Parent 2 0 R /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
            objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "endstream");
        }
        StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
        List<int> offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        File.WriteAllText(path, pdf.ToString(), Encoding.GetEncoding(28591));
        return path;
    }

    // One page whose catalog, page tree and page sit in an object stream, with an xref stream.
    public static string WriteObjectStreams(string path, string line)
    {
        string content = "BT /F1 12 Tf 72 760 Td (" + line + ") Tj ET\n";
        string[] packed = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 /MediaBox [0 0 595 842] >>",
            "<< /Type /Page /Parent 2 0 R /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> /Contents 4 0 R >>" };
        StringBuilder head = new StringBuilder(), body = new StringBuilder();
        for (int i = 0; i < packed.Length; i++) { head.Append(i + 1).Append(' ').Append(body.Length).Append(' '); body.Append(packed[i]).Append('\n'); }
        StringBuilder pdf = new StringBuilder("%PDF-1.5\n");
        int[] offsets = new int[7];
        offsets[4] = pdf.Length;
        pdf.Append("4 0 obj\n<< /Length " + content.Length + " >>\nstream\n" + content + "endstream\nendobj\n");
        offsets[5] = pdf.Length;
        pdf.Append("5 0 obj\n<< /Type /ObjStm /N 3 /First " + head.Length + " /Length " + (head.Length + body.Length) + " >>\nstream\n" + head + body + "endstream\nendobj\n");
        offsets[6] = pdf.Length;
        StringBuilder xref = new StringBuilder();
        for (int n = 0; n < 7; n++)
        {
            bool packedObject = n >= 1 && n <= 3;
            int field = packedObject ? 5 : offsets[n];
            xref.Append((char)(n == 0 ? 0 : packedObject ? 2 : 1));
            for (int shift = 24; shift >= 0; shift -= 8) xref.Append((char)(field >> shift & 255));
            xref.Append((char)0).Append((char)(packedObject ? n - 1 : 0));
        }
        pdf.Append("6 0 obj\n<< /Type /XRef /Size 7 /Root 1 0 R /W [1 4 2] /Length " + xref.Length + " >>\nstream\n" + xref + "\nendstream\nendobj\n");
        pdf.Append("startxref\n" + offsets[6] + "\n%%EOF\n");
        File.WriteAllText(path, pdf.ToString(), Encoding.GetEncoding(28591));
        return path;
    }

    // For each page of a PDF, rendered by Ghostscript: whether the trial watermark's orange shows.
    public static List<bool> Watermarked(string pdf)
    {
        List<bool> pages = new List<bool>();
        foreach (byte[] rgb in Render(pdf, 20))
        {
            bool found = false;
            for (int i = 0; i + 2 < rgb.Length && !found; i += 3) found = rgb[i] > 200 && rgb[i] - rgb[i + 2] > 50 && rgb[i + 1] < 225;
            pages.Add(found);
        }
        return pages;
    }

    // The pixels (RGB) of each page, rendered by Ghostscript at the given resolution.
    public static List<byte[]> Render(string pdf, int dpi)
    {
        string dir = Path.Combine(Path.GetTempPath(), "dormetec-render-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        DormeTec.Ghostscript.Run("-dNOPAUSE -dBATCH -dSAFER -q -sDEVICE=ppmraw -r" + dpi + " -sOutputFile=\"" + dir + "/p%03d.ppm\" \"" + pdf + "\"");
        List<byte[]> pages = new List<byte[]>();
        string[] files = Directory.GetFiles(dir);
        System.Array.Sort(files);
        foreach (string file in files)
        {
            byte[] ppm = File.ReadAllBytes(file);
            int at = 0;
            for (int fields = 0; fields < 4; fields++)
            {
                while (ppm[at] == ' ' || ppm[at] == '\n' || ppm[at] == '#') if (ppm[at++] == '#') while (ppm[at] != '\n') at++;
                while (ppm[at] != ' ' && ppm[at] != '\n') at++;
            }
            at++;
            byte[] rgb = new byte[ppm.Length - at];
            System.Array.Copy(ppm, at, rgb, 0, rgb.Length);
            pages.Add(rgb);
        }
        Directory.Delete(dir, true);
        return pages;
    }
}
