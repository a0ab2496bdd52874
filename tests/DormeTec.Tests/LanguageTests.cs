using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DormeTec;
using Xunit;

public class LanguageTests
{
    static Dictionary<string, string> Texts(string code)
    {
        using (Stream s = typeof(L).Assembly.GetManifestResourceStream(code + ".txt"))
        {
            Assert.True(s != null, code + ".txt is not embedded");
            using (StreamReader r = new StreamReader(s, Encoding.UTF8))
                return r.ReadToEnd().Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }
    }

    static string Placeholders(string text)
    {
        return string.Join(" ", Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).OrderBy(p => p));
    }

    [Fact]
    public void EveryLanguageHoldsTheKeysAndPlaceholdersOfEnglish()
    {
        Dictionary<string, string> english = Texts("en");
        foreach (string code in L.Codes)
        {
            Dictionary<string, string> texts = Texts(code);
            Assert.Equal(english.Keys.OrderBy(k => k), texts.Keys.OrderBy(k => k));
            foreach (string key in english.Keys)
                Assert.True(Placeholders(english[key]) == Placeholders(texts[key]), code + ": " + key);
        }
    }
}
