/*
 * Unit tests of the support helpers: licence file names and folders, AES-ECB encryption, analog
 * percent conversion and ramping, and CSV splitting.
 */
using System;
using System.Linq;
using System.Text;
using SOLNOTEC.Device.Rako;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

public class SupportTests
{
    [Fact]
    public void LicenceFileNamesParseListWriteDelete()
    {
        // The key is trimmed and upper-cased, the leading "v" is dropped from the version, and the
        // parts are joined with "~", the empty third part included.
        var name = SOLNOTECLicenseFiles.entryName("X", " ab-12 ", "", "v1.2");
        Assert.Equal("AB-12~X~~1.2", name);
        var sk = SOLNOTECLicenseFiles.parse(name);
        Assert.True(sk.isEntry);
        Assert.Equal(("AB-12", "X", "1.2"), (sk.key, sk.sku, sk.version));
        Assert.Equal("", SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.entryName("Y", "")).key);
        // "G1" is expected to give the bad-key marker.
        Assert.Equal(SOLNOTECLicenseFiles.cBadKey, SOLNOTECLicenseFiles.fileKey("G1"));

        const string folder = "SOLNOTEC/TestList";
        // Clearing first keeps files left from an earlier run out of the listing.
        SOLNOTECLicenseFiles.clearFolder(folder);
        SOLNOTECLicenseFiles.writeFlag(folder, name);
        Assert.Contains(SOLNOTECLicenseFiles.list(folder), k => k.sku == "X" && k.key == "AB-12");
        SOLNOTECLicenseFiles.delete(folder, name);
        Assert.Empty(SOLNOTECLicenseFiles.list(folder));
        Assert.True(SOLNOTECLicenseFiles.licenseRequired(typeof(SOLNOTECRako).Assembly));
        Assert.Equal("1.0.0.0", SOLNOTECLicenseFiles.driverVersion(typeof(SOLNOTECRako).Assembly));
    }

    [Fact]
    public void AesEcbRoundTrip()
    {
        var key = new byte[16];
        var data = Encoding.UTF8.GetBytes("hello hub");
        // Nine bytes of input come back as one 16-byte block.
        var enc = SOLNOTECAesEcb.encrypt(key, data);
        Assert.Equal(16, enc.Length);
        Assert.Equal(data, SOLNOTECAesEcb.decrypt(key, enc));
        // FIPS-197 C.1 twice over: ECB gives the same block twice, under the given key.
        var block = Convert.FromHexString("00112233445566778899aabbccddeeff");
        // With the extra false argument, 32 input bytes give 32 output bytes, with no padding
        // block added.
        Assert.Equal(Convert.FromHexString("69c4e0d86a7b0430d8cdb78070b4c55a69c4e0d86a7b0430d8cdb78070b4c55a"),
            SOLNOTECAesEcb.encrypt(Convert.FromHexString("000102030405060708090a0b0c0d0e0f"), block.Concat(block).ToArray(), false));
    }

    [Fact]
    public void AnalogPercentConversions()
    {
        Assert.Equal(32900, SOLNOTECAnalog.ToCrestron(50));
        // Percentages above 100 are capped at 65535, and 65535 reads back as 100.
        Assert.Equal(65535, SOLNOTECAnalog.ToCrestron(120));
        Assert.Equal(50, SOLNOTECAnalog.FromCrestron(32900));
        Assert.Equal(100, SOLNOTECAnalog.FromCrestron(65535));
        // 5 in the range 0 to 10 maps to 50 in the range 0 to 100.
        Assert.Equal(50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
    }

    [Fact]
    public void AnalogRampStepsToTarget()
    {
        using var analog = new SOLNOTECAnalog();
        var seen = new System.Collections.Concurrent.ConcurrentQueue<ushort>();
        analog.onAnalog += v => seen.Enqueue(v);
        analog.Ramp(0);
        for (int i = 0; i < 50 && seen.Count == 0; i++) System.Threading.Thread.Sleep(100);
        // Ramping to 0 from the start raises a single value, 0.
        Assert.Equal(new ushort[] { 0 }, seen);
        analog.Ramp(10);
        for (int i = 0; i < 50 && analog.uShortValue != 10; i++) System.Threading.Thread.Sleep(100);
        // The extra wait confirms that no values follow once the target is reached.
        System.Threading.Thread.Sleep(300);
        Assert.Equal(10, analog.uShortValue);
        // The ramp raises each step from 1 to 10 in order.
        Assert.Equal(new ushort[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, seen);
    }

    [Fact]
    public void SplitCsvKeepsQuotedCommasAndQuotes()
    {
        // Quoted fields keep their commas, a doubled quote becomes one quote, and spaces outside
        // the quotes are dropped.
        Assert.Equal(new[] { "a", "b,c", "d\"e" }, SOLNOTECRako.splitCsv("a, \"b,c\" ,\"d\"\"e\""));
        // A trailing comma gives an empty last field.
        Assert.Equal(new[] { "1", "" }, SOLNOTECRako.splitCsv("1,"));
    }
}
