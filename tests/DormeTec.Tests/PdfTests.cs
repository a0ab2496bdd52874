using System;
using System.IO;
using DormeTec;
using Xunit;

public class PdfTests
{
    static string Temp(string extension) { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension); }

    [Fact]
    public void WatermarkIsDrawnOnEveryPageOfPlainAndRotatedFiles()
    {
        string one = TestPdf.Write(Temp(".pdf"), 0, new[] { "One" }), stamped = Temp(".pdf");
        Watermark.Apply(one, stamped);
        Assert.Equal(new[] { true }, TestPdf.Watermarked(stamped));

        string rotated = TestPdf.Write(Temp(".pdf"), 90, new[] { "A" }, new[] { "B" }, new[] { "C" });
        Watermark.Apply(rotated, stamped);
        Assert.Equal(3, GsPdf.PageCount(stamped));
        Assert.Equal(new[] { true, true, true }, TestPdf.Watermarked(stamped));
    }

    [Fact]
    public void ObjectStreamsAreRefusedSoTheRewriteIsStamped()
    {
        string packed = TestPdf.WriteObjectStreams(Temp(".pdf"), "Packed");
        Assert.Throws<NotSupportedException>(() => Watermark.Apply(packed, Temp(".pdf")));
        string rewrite = Temp(".pdf"), stamped = Temp(".pdf");
        GsPdf.Rewrite(packed, rewrite);
        Watermark.Apply(rewrite, stamped);
        Assert.Equal(new[] { true }, TestPdf.Watermarked(stamped));
    }

    [Fact]
    public void TextWithoutGhostscriptFindsValuesBesideAndBelowTheLabel()
    {
        string pdf = TestPdf.Write(Temp(".pdf"), 0, new[] { "Invoice no: FV/12", "Customer", "ACME Trading" });
        string ps = Temp(".ps"), written = Temp(".pdf");
        File.WriteAllText(ps, "%!PS\n/Helvetica findfont 14 scalefont setfont 72 700 moveto (Order number: ZX-81) show showpage\n");
        GsPdf.Convert(ps, written);
        string path = Environment.GetEnvironmentVariable("PATH"), term;
        Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
        try
        {
            Assert.Null(Ghostscript.Find());
            Assert.Equal("FV/12", Content.Find(pdf, "Invoice no", false, out term));
            Assert.Equal("ACME", Content.Find(pdf, "Order; Customer", false, out term));
            Assert.Equal("Customer", term);
            Assert.Equal("ZX-81", Content.Find(written, "Order number", false, out term));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
