/*
 * Runs SolmeLio scans against a scanner that takes its pages from the folder named by
 * EDOC_SCANNER_PAGES. The tests check the choice of resolution, flatbed and feeder transfers, a
 * sheet failing midway, the automation batch path, an empty feeder and device choice. The
 * constructor gives each test fresh page and output folders. Dispose clears the process-wide
 * variable and deletes both folders.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using eDocDefinitions;
using MelleLin;
using Xunit;

public class ScanningTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own random pair of folders.
    /// </summary>
    private readonly string pages = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public ScanningTests()
    {
        Directory.CreateDirectory(pages);
        Directory.CreateDirectory(output);
        Environment.SetEnvironmentVariable("EDOC_SCANNER_PAGES", pages);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EDOC_SCANNER_PAGES", null);
        Directory.Delete(pages, true);
        Directory.Delete(output, true);
    }

    /// <summary>
    /// Colour pages of 40x20 pixels, which the stand-in scanner takes as 100 dpi originals.
    /// </summary>
    internal static void MakePages(string folder, int count)
    {
        for (int i = 1; i <= count; i++)
        {
            using (var page = new Bitmap(40, 20, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(page))
                    g.Clear(Color.FromArgb(40 * i, 100, 200));
                // Red is 40 times the page number, so a count above 6 exceeds 255 and makes
                // FromArgb throw.
                page.Save(Path.Combine(folder, "page" + i + ".png"), ImageFormat.Png);
            }
        }
    }


    [Fact]
    public void FlatbedScanTakesTheClosestSupportedResolution()
    {
        MakePages(pages, 1);
        var scanner = new SolmeLio { LogEnabled = true };
        string name = Path.Combine(output, "flat");
        // 310 dpi on a 75-1200 step 25 range is set as 300 dpi.
        var settings = new DriverSettings { Resolution = 310, PaperSource = ScanSource.Flatbed, SelectScannnerDialog = true };

        // The returned id names the device used; an empty string means nothing was scanned, as the
        // unknown device test shows.
        string deviceId = scanner.Scan(settings, name);

        Assert.NotEqual("", deviceId);
        Assert.Equal("", scanner.ScanError);
        using (var page = Image.FromFile(name + "_001.jpg"))
            Assert.Equal(new Size(120, 60), page.Size);
        Assert.False(File.Exists(name + "_002.jpg"));
        // 300 is 10 away from 310 and 325 is 15 away, and the log keeps both the requested and the
        // actual value.
        Assert.Contains("6147=310 actual=300", File.ReadAllText(name + ".wia.log"));
    }

    [Fact]
    public void FeederScanSavesEveryPageThroughNaps2Wia()
    {
        MakePages(pages, 3);
        var scanner = new SolmeLio { LogEnabled = true };
        string name = Path.Combine(output, "feed");
        var settings = new DriverSettings { Resolution = 100, PaperSource = ScanSource.Feeder, SelectScannnerDialog = true };

        Assert.NotEqual("", scanner.Scan(settings, name));

        for (int i = 1; i <= 3; i++)
            Assert.True(File.Exists(name + "_00" + i + ".jpg"));
        Assert.False(File.Exists(name + "_004.jpg"));
        Assert.Contains("NAPS2.Wia saved page 3.", File.ReadAllText(name + ".wia.log"));
    }

    [Fact]
    public void FeederTransferFailingAfterSavedPagesKeepsThemWithoutARescan()
    {
        MakePages(pages, 4);
        // Overwriting page 3 with text makes the third sheet fail after two pages are saved.
        File.WriteAllText(Path.Combine(pages, "page3.png"), "unreadable sheet");
        var scanner = new SolmeLio { LogEnabled = true };
        string name = Path.Combine(output, "jam");

        Assert.NotEqual("", scanner.Scan(new DriverSettings { Resolution = 100, PaperSource = ScanSource.Feeder, SelectScannnerDialog = true }, name));

        Assert.True(File.Exists(name + "_001.jpg"));
        Assert.True(File.Exists(name + "_002.jpg"));
        // Without the batch log line, the two saved pages stayed and no second transfer began.
        Assert.DoesNotContain("Batch feeder transfer started.", File.ReadAllText(name + ".wia.log"));
    }

    [Fact]
    public void FeederBatchOfOnePageGoesOnPageByPage()
    {
        MakePages(pages, 3);
        WIA.Device device = null;
        // The loop keeps the last device found, connected before the variable is cleared.
        foreach (WIA.DeviceInfo info in new WIA.DeviceManagerClass().DeviceInfos)
            device = info.Connect();
        // NAPS2.Wia no longer finds the device, so the feeder scan takes the automation batch path.
        Environment.SetEnvironmentVariable("EDOC_SCANNER_PAGES", null);
        string name = Path.Combine(output, "batch");

        // ScanFeeder is private, so the test calls it through reflection on a new SolmeLio with
        // colour, 100 dpi and the output name.
        typeof(SolmeLio).GetMethod("ScanFeeder", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(new SolmeLio(), new object[] { device, ScanColor.Color, 100, name, 0 });

        for (int i = 1; i <= 3; i++)
            Assert.True(File.Exists(name + "_00" + i + ".jpg"));
    }

    [Fact]
    public void EmptyFeederScansNothingWithoutError()
    {
        var scanner = new SolmeLio { LogEnabled = true };
        string name = Path.Combine(output, "empty");
        // No pages are made, so the feeder holds none.
        var settings = new DriverSettings { PaperSource = ScanSource.Feeder, SelectScannnerDialog = true };

        Assert.NotEqual("", scanner.Scan(settings, name));

        Assert.Equal("", scanner.ScanError);
        Assert.Empty(Directory.GetFiles(output, "empty_*"));
        Assert.Contains("Batch feeder transfer skipped because feeder is not ready.", File.ReadAllText(name + ".wia.log"));
    }

    [Fact]
    public void UnknownDeviceGoesToTheDialogAndNoChoiceScansNothing()
    {
        var settings = new DriverSettings { DeviceId = "no such device" };
        Environment.SetEnvironmentVariable("EDOC_SCANNER_PAGES", null);
        var scanner = new SolmeLio { LogEnabled = true };
        string name = Path.Combine(output, "none");

        // With no scanner folder set, no device is found and no choice is made, so Scan returns an
        // empty id.
        Assert.Equal("", scanner.Scan(settings, name));
        Assert.Empty(Directory.GetFiles(output, "none_*"));

        // With a scanner present, the dialog picks it instead.
        Environment.SetEnvironmentVariable("EDOC_SCANNER_PAGES", pages);
        MakePages(pages, 1);
        Assert.NotEqual("", scanner.Scan(settings, name));
        Assert.True(File.Exists(name + "_001.jpg"));
    }
}
