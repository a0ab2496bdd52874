using System.Collections.Generic;
using System.IO;
using DormeTec;
using Xunit;

public class PaperTests
{
    static int Word(byte[] data, int at) { return data[at] | data[at + 1] << 8; }

    [Fact]
    public void OutlineFontsClearsTheMatchedWordAndKnowsAPatchedDriver()
    {
        string data = Path.Combine(Spool.Printer(), "PrinterData.data");
        List<string> log = new List<string>();
        Assert.True(Paper.OutlineFonts(log.Add));
        byte[] patched = File.ReadAllBytes(data);
        Assert.Equal(0, Word(patched, 20));
        Assert.Equal(600, Word(patched, 22));

        Assert.True(Paper.OutlineFonts(log.Add));
        Assert.EndsWith("juz ustawione", log[log.Count - 1]);
        Assert.Equal(patched, File.ReadAllBytes(data));

        byte[] other = new byte[64];
        other[30] = 100; other[32] = 600 & 255; other[33] = 600 >> 8;
        File.WriteAllBytes(data, other);
        Assert.True(Paper.OutlineFonts(log.Add));
        Assert.Equal(0, Word(File.ReadAllBytes(data), 30));

        File.WriteAllBytes(data, new byte[64]);
        Assert.False(Paper.OutlineFonts(log.Add));
        File.WriteAllBytes(data, new byte[16]);
        Assert.False(Paper.OutlineFonts(log.Add));
    }
}
