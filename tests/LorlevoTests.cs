/*
 * Exercises the Crypto helpers for files and strings, the licence utilities when they are given
 * the wrong code, and SharePointConfig reading the web server extensions location from the local
 * machine registry.
 */
using System;
using System.IO;
using Lorlevo.Helper;
using Microsoft.Win32;
using Xunit;
using ZendeVia;

public class LorlevoTests
{
    [Fact]
    public void CryptoFileRoundTripThroughWsoName()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            string file = Path.Combine(dir, "scan.page.pdf");
            byte[] data = new byte[1000];
            // A fixed seed gives the same 1000 bytes on every run.
            new Random(3).NextBytes(data);
            File.WriteAllBytes(file, data);
            var crypto = new Crypto();
            string encrypted = crypto.GetEncryptedFileName(file);
            // The last dot becomes an underscore and .wso is appended, so scan.page.pdf gives
            // scan.page_pdf.wso, and GetNormalFileName turns that name back.
            Assert.Equal(Path.Combine(dir, "scan.page_pdf.wso"), encrypted);
            Assert.Equal(file, crypto.GetNormalFileName(encrypted));

            crypto.EncryptFile(file);
            Assert.NotEqual(data, File.ReadAllBytes(encrypted));
            // Deleting the plain file shows that DecryptFile recreates it from the .wso file
            // alone.
            File.Delete(file);
            crypto.DecryptFile(encrypted);
            Assert.Equal(data, File.ReadAllBytes(file));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void CryptoStringRoundTripWithFixedAndDateKey()
    {
        // The non-ASCII letters check that the round trip keeps characters outside ASCII.
        string text = "user|żółw 42";
        string fixedKey = new Crypto().EncryptedString(text);
        // The encrypted text is expected to hold digits only.
        Assert.Matches("^[0-9]+$", fixedKey);
        Assert.Equal(text, new Crypto().DecryptedString(fixedKey));

        var day = new DateTime(2026, 12, 14);
        string dateKey = new Crypto(day).EncryptedString(text);
        Assert.NotEqual(fixedKey, dateKey);
        Assert.Equal(text, new Crypto(day).DecryptedString(dateKey));
        Assert.Equal("", new Crypto().DecryptedString(""));
    }

    [Fact]
    public void LicenceUtilitiesRefuseACallerWithoutTheCode()
    {
        var utilities = new LorlevoUtilities();
        // With a wrong code, each call is expected to give its refusal value: NotFound, an invalid
        // key, a fixed key string, the order string back unchanged and an empty logo.
        utilities.SetCode("not the code");
        Assert.Equal(LorlevoLicType.NotFound, utilities.GetInfo("/nonexistent/logo.bmp").LicenseType);
        Assert.False(utilities.ReadKey("12-ABCDEF-GHIJKL").Valid);
        Assert.Equal("XYZ-DFG-ABC-KUKU", utilities.GenerateKey("P1|1L0|L|DOMAIN|PC"));
        Assert.Equal("D|SERVER", utilities.SetOrder("D|SERVER", 'D', "KEY"));
        Assert.Equal("", utilities.ReadLogo("/nonexistent/logo.bmp"));
    }

    [Fact]
    public void SharePointConfigReadsTheWssLocation()
    {
        const string wssKey = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\14.0";
        // The key is deleted first, with false so that a missing key raises no error, which makes
        // the not-installed case independent of earlier runs.
        Registry.LocalMachine.DeleteSubKeyTree(wssKey, false);
        var none = new SharePointConfig();
        Assert.Equal("", none.TemplatePath);
        Assert.False(none.IsWSSInstalled);
        Assert.False(none.IsSPSInstalled);

        try
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(wssKey))
                key.SetValue("Location", @"C:\Program Files\Common Files\Web Server Extensions\14");
            var config = new SharePointConfig();
            Assert.True(config.IsWSSInstalled);
            // TemplatePath is the registry Location value with template appended.
            Assert.Equal(@"C:\Program Files\Common Files\Web Server Extensions\14\template", config.TemplatePath);
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(wssKey, false);
        }
    }
}
