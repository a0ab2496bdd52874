using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DormeTec;
using Xunit;

public class MrnTests
{
    const string Valid = "24PL301010E0123452";
    // Bar widths, space first, as GNU barcode encodes: Start C, 24, Code B, "PL", Code C, 301010, Code B, "E",
    // Code C, 012345, Code B, "2"; the same with "QL"; and "MRN 24PL301010E0123452" in code set B.
    const string MixedSets = "02112323112221141313131211321311131412121232213122213121141311321131131412221223121311131231141312232111421122331112";
    const string OtherSymbol = "02112323112221141312113311321311131412121232213122213121141311321131131412221223121311131231141312232112211142331112";
    const string SetB = "02112141131232311311133212122222232112212313131211321311131412121232213122213121141311321131231221131411122321311232133111132222331112";

    static bool[] Row(string widths, int module)
    {
        List<bool> row = new List<bool>(new bool[10 * module]);
        for (int i = 0; i < widths.Length; i++)
            for (int n = 0; n < (widths[i] - '0') * module; n++) row.Add(i % 2 == 1);
        row.AddRange(new bool[10 * module]);
        return row.ToArray();
    }

    [Fact]
    public void TextGivesTheFirstMrnWhoseCheckDigitHolds()
    {
        Assert.Equal(Valid, Mrn.FromText("MRN: 24PL301010E0123453 / " + Valid + " z dnia"));
        Assert.Null(Mrn.FromText("MRN: 24PL301010E0123462"));
        Assert.Null(Mrn.FromText("X" + Valid));
    }

    [Fact]
    public void Code128RowsDecodeInCodeSetsCAndBAndAWrongChecksumDoesNot()
    {
        Assert.Equal(Valid, Mrn.FromRows(new List<bool[]> { Row(MixedSets, 3) }));
        Assert.Equal(Valid, Mrn.FromRows(new List<bool[]> { new bool[50], Row(SetB, 2) }));
        string spliced = MixedSets.Substring(0, 19) + OtherSymbol.Substring(19, 6) + MixedSets.Substring(25);
        Assert.Null(Mrn.FromRows(new List<bool[]> { Row(spliced, 3) }));
    }

    [Fact]
    public void BarcodeAtTheTopOfPageOneNamesWhenTheTextHasNoMrn()
    {
        StringBuilder ps = new StringBuilder("%!PS\n/Helvetica findfont 12 scalefont setfont 72 600 moveto (Declaration) show\n");
        double x = 72;
        for (int i = 0; i < MixedSets.Length; i++)
        {
            double width = (MixedSets[i] - '0') * 1.2;
            if (i % 2 == 1) ps.Append(x.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" 760 ")
                .Append(width.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" 50 rectfill\n");
            x += width;
        }
        string source = Path.GetTempFileName() + ".ps", pdf = Path.GetTempFileName() + ".pdf", how;
        File.WriteAllText(source, ps.Append("showpage\n").ToString());
        GsPdf.Convert(source, pdf);
        Assert.Equal(Valid, Mrn.Find(pdf, out how));
        Assert.Equal(L.T("how_barcode"), how);
    }

    [Fact]
    public void ContentSearchTriesLabelsInOrderAndKeepsAWholeLine()
    {
        string invoice = TestPdf.Write(Path.GetTempFileName() + ".pdf", 0, new[] { "MRN " + Valid, "Numer faktury: FV/2024/15", "Odbiorca: ACME Trading Sp. z o.o.\tNIP 5270103391" });
        string customs = TestPdf.Write(Path.GetTempFileName() + ".pdf", 0, new[] { "Zgloszenie", "MRN: " + Valid });
        string term;
        Assert.Equal("FV/2024/15", Content.Find(invoice, "Numer faktury; MRN", false, out term));
        Assert.Equal("Numer faktury", term);
        Assert.Equal(Valid, Content.Find(customs, "Numer faktury; MRN", false, out term));
        Assert.Equal("MRN", term);
        Assert.Null(Content.Find(customs, "Odbiorca", false, out term));
        Assert.Equal("", term);
        Assert.Equal("ACME Trading Sp. z o.o", Content.Find(invoice, "Odbiorca", true, out term));
        Assert.Equal("ACME", Content.Find(invoice, "Odbiorca", false, out term));
    }
}
