using System;
using System.Text;
using DormeTec;
using Xunit;

public class LicenseTests
{
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    static string Key(string body19)
    {
        int sum = 0;
        foreach (char c in body19) sum += Alphabet.IndexOf(c);
        string body = body19 + Alphabet[sum % 32];
        return "PPDF-" + body.Substring(0, 5) + "-" + body.Substring(5, 5) + "-" + body.Substring(10, 5) + "-" + body.Substring(15, 5);
    }

    [Fact]
    public void KeyFormatNeedsPrefixAlphabetAndCheckCharacter()
    {
        string key = Key("ABCDE12345FGHJK6789");
        Assert.True(License.IsKeyFormatValid(key));
        Assert.True(License.IsKeyFormatValid("  " + key.ToLowerInvariant() + " "));
        Assert.False(License.IsKeyFormatValid("XXXX" + key.Substring(4)));
        Assert.False(License.IsKeyFormatValid(key.Replace('A', 'I')));
        char last = key[key.Length - 1];
        Assert.False(License.IsKeyFormatValid(key.Substring(0, key.Length - 1) + (last == '0' ? '1' : '0')));
    }

    static string B64(byte[] data)
    {
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static TokenResult Verify(string token)
    {
        TokenData data;
        return LicenseToken.Verify(token, "fp", 1000, out data);
    }

    [Fact]
    public void TokenCheckRefusesMissingMalformedUnknownKeyAndBadSignature()
    {
        string payload = B64(Encoding.UTF8.GetBytes("{\"kid\":\"r1\",\"v\":1,\"prod\":\"print-to-pdf\",\"fp\":\"fp\",\"exp\":5000}"));
        string signature = B64(new byte[64]);
        Assert.Equal(TokenResult.Missing, Verify(null));
        Assert.Equal(TokenResult.Malformed, Verify("abc"));
        Assert.Equal(TokenResult.Malformed, Verify(payload + "." + B64(new byte[10])));
        Assert.Equal(TokenResult.UnknownKey, Verify(B64(Encoding.UTF8.GetBytes("{\"kid\":\"r9\"}")) + "." + signature));
        Assert.Equal(TokenResult.BadSignature, Verify(payload + "." + signature));
    }
}
