/*
 * Drives eDocURI, the URI scheme handler, in process through reflection and once as a separate
 * process. The tests cover registering the eDoc scheme, turning an openSPFile link into
 * eDocStation arguments, ignoring short links, and sending scan links to the test server. The
 * openSPFile tests delete the args record beside the eDocURI assembly first, then read it back as
 * the argument list, one per line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// Passing true to GetType makes the class fail to initialise, and so every test fail, when the
    /// eDocURI assembly cannot be found.
    /// </summary>
    private static readonly Type Program = Type.GetType("eDocURI.Program, eDocURI", true);
    private static readonly string ArgsRecord = Path.Combine(Path.GetDirectoryName(Program.Assembly.Location), "eDocStation.args.txt");

    /// <summary>
    /// Starts eDocURI as the URI handler is started.
    /// </summary>
    private static void Main(string link)
    {
        // The string array sits inside an object array so that Invoke passes it as the single args
        // parameter of the non-public static Main.
        Program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new[] { link } });
    }

    [Fact]
    public void RegRegistersTheUriScheme()
    {
        try
        {
            Main("reg");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\eDoc"))
            {
                Assert.Equal("URL:eDocStation Protocol", key.GetValue(""));
                // Windows treats the key as a URI scheme only when the URL Protocol value exists,
                // and the value is empty.
                Assert.Equal("", key.GetValue("URL Protocol"));
                Assert.Equal(Program.Assembly.Location + ",1", key.OpenSubKey("DefaultIcon").GetValue(""));
                Assert.Equal("\"" + Program.Assembly.Location + "\" \"%1\"", key.OpenSubKey(@"shell\open\command").GetValue(""));
            }
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Classes\eDoc", false);
        }
    }

    [Fact]
    public void OpenSPFileStartsEDocStationWithQuotedArguments()
    {
        File.Delete(ArgsRecord);
        string file = "/Docs/R&D \"best\" file.pdf";
        // EscapeDataString turns the ampersand and quotes inside the path into escapes, so only
        // the separators split the link. Replacing %20 with + checks that the handler reads + as a
        // space, and the trailing x makes the fourth part.
        Main("eDoc:openSPFile&" + Uri.EscapeDataString("http://server/site") + "&" + Uri.EscapeDataString(file).Replace("%20", "+") + "&x");

        // Polls up to 100 times at 100 ms, about ten seconds, for the record, then waits 200 ms
        // more before reading it.
        for (int i = 0; i < 100 && !File.Exists(ArgsRecord); i++)
            Thread.Sleep(100);
        Thread.Sleep(200);
        Assert.Equal(new[] { "-action", "openSPFile", "-siteurl", "http://server/site", "-fileurl", file }, File.ReadAllLines(ArgsRecord));
    }

    [Fact]
    public void LinkWithFewerThanFourPartsDoesNothing()
    {
        File.Delete(ArgsRecord);
        Main("eDoc:openSPFile&http://server/site&/Docs/a.pdf");
        // Three parts after the scheme are one too few, and the fixed wait leaves time for the
        // record to appear if anything were started.
        Thread.Sleep(500);
        Assert.False(File.Exists(ArgsRecord));
    }

    [Fact]
    public void ScanLinkUploadsEveryPageToTheLibrary()
    {
        string pages = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(pages);
        ScanningTests.MakePages(pages, 2);
        Environment.SetEnvironmentVariable("EDOC_SCANNER_PAGES", pages);
        try
        {
            using (var sharePoint = new StandInSharePoint())
            {
                // Four escaped parts beginning with a server URL form a scan link: two server
                // URLs, the target folder and the library id.
                Main("eDoc:" + string.Join("&", new[] { sharePoint.Url, sharePoint.Url, "/Documents/Sub", sharePoint.DocumentsId.ToString() }.Select(Uri.EscapeDataString)));
                string[] uploaded = Directory.GetFiles(sharePoint.FilePath("/Documents/Sub"), "*.jpg").OrderBy(f => f).ToArray();
                Assert.Equal(2, uploaded.Length);
                Assert.EndsWith("_001.jpg", uploaded[0]);
                Assert.EndsWith("_002.jpg", uploaded[1]);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("EDOC_SCANNER_PAGES", null);
            Directory.Delete(pages, true);
        }
    }

    [Fact]
    public void ScanFailureIsThrownAndHandedBackToMain()
    {
        string pages = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(pages);
        ScanningTests.MakePages(pages, 1);
        Environment.SetEnvironmentVariable("EDOC_SCANNER_PAGES", pages);
        // A free port with no server listening on it makes the upload fail.
        string url = "http://127.0.0.1:" + StandInSharePoint.FreePort();
        try
        {
            var error = Assert.Throws<ApplicationException>(() => new BraraTra.ScanCom().ScanToSharePoint(url, url, "/Documents", ""));
            Assert.NotEqual("", error.Message);
            // On its STA thread the same failure ends the process unless it is handed back to Main.
            var start = new ProcessStartInfo("mono", "\"" + Program.Assembly.Location + "\" \"eDoc:" + url + "&" + url + "&/Documents&x\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = "/"
            };
            start.EnvironmentVariables.Remove("DISPLAY");
            using (Process handler = Process.Start(start))
            {
                // Standard error is read to its end before WaitForExit, so a full pipe cannot
                // block the child process.
                string errors = handler.StandardError.ReadToEnd();
                Assert.True(handler.WaitForExit(60000));
                // Exit code 0 and no unhandled exception text show that the failure was caught.
                Assert.Equal(0, handler.ExitCode);
                Assert.DoesNotContain("Unhandled Exception", errors);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("EDOC_SCANNER_PAGES", null);
            Directory.Delete(pages, true);
        }
    }
}
