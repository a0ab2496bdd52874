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
            foreach (string line in pages[i]) text.Append("(").Append(line).Append(") Tj T*\n");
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
}
