/*
 * Builds a SharePoint server for tests on a loopback port over a temporary data folder. The
 * constructor writes state.json with the web, its lists, fields and items, and lays out library
 * files under files. It then starts SharePointServer.Server with an optional account. Item and
 * Values reread state.json on each call, so tests see changes the server wrote. FilePath maps a
 * server-relative URL to its file on disk.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

/// <summary>
/// The stand-in SharePoint server on a free port, with the root web "Team site" and its library
/// "Documents" (folders Sub and Forms; fields Doc Type, Approved, Customer lookup, Amount, OCR, a
/// hidden one and an internal one; Sub/report.pdf, item 1, checked out), a hidden library without
/// an OCR field, a system library and a list.
/// </summary>
public sealed class StandInSharePoint : IDisposable
{
    public readonly string DataFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public readonly string Url;
    public readonly Guid DocumentsId = Guid.NewGuid();
    private readonly SharePointServer.Server server;

    /// <summary>
    /// The account string is handed to the server as given; the basic authentication test passes it
    /// in user:password form.
    /// </summary>
    public StandInSharePoint(string account = null)
    {
        // Items holds only the checked-out report as item 1, and NextId 2 gives the next uploaded
        // file item 2.
        var documents = new JObject
        {
            ["Id"] = DocumentsId, ["Title"] = "Documents", ["Url"] = "/Documents",
            ["Fields"] = new JArray(
                Field("Title", "Title", "Text"), Field("Modified", "Modified", "DateTime"), Field("Created", "Created", "DateTime"),
                Field("FileLeafRef", "Name", "File"), Field("DocType", "Doc Type", "Text"), Field("Approved", "Approved", "Boolean"),
                Field("Customer", "Customer", "Lookup"), Field("Amount", "Amount", "Currency"), Field("OCR", "OCR", "Boolean"),
                Field("Secret", "Secret", "Text", true), Field("_Internal", "Internal", "Text")),
            ["Items"] = new JArray(new JObject { ["Id"] = 1, ["UniqueId"] = Guid.NewGuid(), ["FileRef"] = "/Documents/Sub/report.pdf", ["CheckedOut"] = true, ["Values"] = new JObject { ["DocType"] = "Report" } }),
            ["NextId"] = 2
        };
        // Tasks sits under /Lists with BaseTemplate 100, and the browsing test expects it left out
        // of the libraries along with the hidden and image libraries.
        var state = new JObject
        {
            ["Webs"] = new JArray(new JObject
            {
                ["Url"] = "/", ["Title"] = "Team site",
                ["Lists"] = new JArray(documents,
                    new JObject { ["Title"] = "Hidden library", ["Url"] = "/Hidden", ["Hidden"] = true },
                    new JObject { ["Title"] = "Site Collection Images", ["Url"] = "/SiteCollectionImages" },
                    new JObject { ["Title"] = "Tasks", ["Url"] = "/Lists/Tasks", ["BaseTemplate"] = 100 })
            })
        };
        Directory.CreateDirectory(Path.Combine(DataFolder, "files", "Documents", "Sub"));
        Directory.CreateDirectory(Path.Combine(DataFolder, "files", "Documents", "Forms"));
        File.WriteAllText(Path.Combine(DataFolder, "state.json"), state.ToString());
        File.WriteAllText(FilePath("/Documents/Sub/report.pdf"), "report");

        int port = FreePort();
        Url = "http://127.0.0.1:" + port;
        server = new SharePointServer.Server(port, DataFolder, account);
        server.Start();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the system pick a free loopback port, and the listener stops so the server
        // can take that port.
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static JObject Field(string name, string title, string type, bool hidden = false)
    {
        return new JObject { ["InternalName"] = name, ["Title"] = title, ["Type"] = type, ["Hidden"] = hidden };
    }

    public string FilePath(string serverRelativeUrl)
    {
        // Trimming the slashes keeps Path.Combine from treating the URL as rooted, so
        // /Documents/Sub/report.pdf maps to files/Documents/Sub/report.pdf under DataFolder.
        return Path.Combine(DataFolder, "files", serverRelativeUrl.Trim('/'));
    }

    /// <summary>
    /// The stored item of a file (Id, UniqueId, CheckedOut, Values).
    /// </summary>
    public JObject Item(string fileRef)
    {
        // Only the first web is searched, list by list, until an item's FileRef matches.
        foreach (JObject list in JObject.Parse(File.ReadAllText(Path.Combine(DataFolder, "state.json")))["Webs"][0]["Lists"])
            foreach (JObject item in list["Items"])
                if ((string)item["FileRef"] == fileRef)
                    return item;
        return null;
    }

    public JObject Values(string fileRef)
    {
        return (JObject)Item(fileRef)["Values"];
    }

    public void Dispose()
    {
        server.Stop();
        Directory.Delete(DataFolder, true);
    }
}
