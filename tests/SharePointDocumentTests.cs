/*
 * Runs SPSHelper against a fresh StandInSharePoint in each test. It covers OCR zone templates,
 * file downloads, property writes, the OCR flag and check-in, and reads the results back from the
 * server's state and files. Templates saved with a library id form the tsSharePoint group, and
 * those saved with an empty id form the tsSharePointAll group that serves every library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CRMSPSHelper;
using eDocDefinitions;
using Xunit;

public class SharePointDocumentTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test starts from the server's initial
    /// state, and Dispose stops the server and deletes its data.
    /// </summary>
    private readonly StandInSharePoint sharePoint = new StandInSharePoint();
    private readonly SPSHelper helper = new SPSHelper();

    public void Dispose()
    {
        sharePoint.Dispose();
    }

    [Fact]
    public void OcrTemplateCycle()
    {
        string library = sharePoint.DocumentsId.ToString();
        // The angle brackets and ampersand in the title check that titles survive XML and URL
        // escaping.
        Assert.False(helper.ServerTemplateExists(sharePoint.Url, "Invoice <A&B>", false));

        Assert.Equal("OK", helper.ServerTemplateSave(sharePoint.Url, library, "Invoice <A&B>", "for invoices", "invoice.xml", "<TEMPLATE>1</TEMPLATE>", false));
        Assert.Equal("OK", helper.ServerTemplateSave(sharePoint.Url, "", "Any document", "generic", "any.xml", "<TEMPLATE>any</TEMPLATE>", false));
        Assert.Equal("OK", helper.ServerTemplateSave(sharePoint.Url, "", "Agreement", "generic", "agreement.xml", "<TEMPLATE>a</TEMPLATE>", false));
        Assert.True(helper.ServerTemplateExists(sharePoint.Url, "Invoice <A&B>", false));

        var groups = new List<ZoneOCRTemplates>();
        helper.ServerTemplatesGet(sharePoint.Url, library, groups, false);
        // The library's own group comes first and the generic group second.
        Assert.Equal(new[] { ZoneTemplateSource.tsSharePoint, ZoneTemplateSource.tsSharePointAll }, groups.Select(g => g.Category).ToArray());
        Assert.Equal(new[] { "Invoice <A&B>:for invoices:invoice.xml" }, groups[0].Templates.Select(t => t.Title + ":" + t.Comment + ":" + t.FileName));
        // The generic group is in title order, with Agreement before Any document, though
        // Agreement was saved later.
        Assert.Equal(new[] { "Agreement", "Any document" }, groups[1].Templates.Select(t => t.Title));

        // A library without its own templates gets the generic group alone.
        groups.Clear();
        helper.ServerTemplatesGet(sharePoint.Url, Guid.NewGuid().ToString(), groups, false);
        Assert.Equal(ZoneTemplateSource.tsSharePointAll, groups.Single().Category);

        // The template content is found by its file name alone.
        Assert.Equal("1", helper.ServerTemplateByFileName(sharePoint.Url, "invoice.xml", false).DocumentElement.InnerText);

        Assert.Equal("OK", helper.ServerTemplateSave(sharePoint.Url, library, "Invoice <A&B>", "second", "invoice2.xml", "<TEMPLATE>2</TEMPLATE>", false));
        groups.Clear();
        helper.ServerTemplatesGet(sharePoint.Url, library, groups, false);
        // Saving again under the same title replaces the template, so a single entry remains with
        // the new file name.
        Assert.Equal("invoice2.xml", groups[0].Templates.Single().FileName);

        Assert.True(helper.ServerTemplateDelete(sharePoint.Url, "Invoice <A&B>", false));
        Assert.False(helper.ServerTemplateExists(sharePoint.Url, "Invoice <A&B>", false));
        // A second delete of the same title reports false.
        Assert.False(helper.ServerTemplateDelete(sharePoint.Url, "Invoice <A&B>", false));
    }

    [Fact]
    public void DownloadByUrlAndById()
    {
        string downloaded = helper.DownloadSPFile(sharePoint.Url, "/Documents/Sub/report.pdf", false);
        Assert.Equal("report", File.ReadAllText(downloaded));
        // A missing file gives a string starting with ERROR! instead of an exception.
        Assert.StartsWith("ERROR!", helper.DownloadSPFile(sharePoint.Url, "/Documents/none.pdf", false));

        string destination = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(destination);
        try
        {
            var data = helper.DownloadDocumentById(sharePoint.Url, sharePoint.DocumentsId, destination, new List<string> { ".pdf" }, 1);
            Assert.Equal(Path.Combine(destination, "report.pdf"), data.Custom1);
            // FolderURL has no leading slash, unlike the server-relative file path.
            Assert.Equal("Documents/Sub", data.FolderURL);
            Assert.Equal("report", File.ReadAllText(data.Custom1));

            // When no extension in the list matches the document, nothing is downloaded and
            // Custom1 stays null.
            Assert.Null(helper.DownloadDocumentById(sharePoint.Url, sharePoint.DocumentsId, destination, new List<string> { ".tif" }, 1).Custom1);
        }
        finally
        {
            Directory.Delete(destination, true);
        }
    }

    [Fact]
    public void DocumentPropertiesOcrFlagAndCheckIn()
    {
        // The item is addressed by the UniqueId that the server state holds for it.
        var id = (Guid)sharePoint.Item("/Documents/Sub/report.pdf")["UniqueId"];
        helper.SetDocumentProperties(sharePoint.Url, id, new List<ExternalProperty> { new ExternalProperty { Name = "DocType", Value = "Contract" } });
        Assert.Equal("Contract", (string)sharePoint.Values("/Documents/Sub/report.pdf")["DocType"]);

        Assert.True(helper.SetDocumentOCRProperty(new SPSResult { SiteURL = sharePoint.Url, ServerRelatedDocURL = "/Documents/Sub/report.pdf" }, false));
        Assert.True((bool)sharePoint.Values("/Documents/Sub/report.pdf")["OCR"]);
        // The file lies in the Hidden library, which has no OCR field, so setting the flag fails.
        File.WriteAllText(sharePoint.FilePath("/Hidden/plain.pdf"), "plain");
        Assert.False(helper.SetDocumentOCRProperty(new SPSResult { SiteURL = sharePoint.Url, ServerRelatedDocURL = "/Hidden/plain.pdf" }, false));

        // The report starts checked out in the server state.
        Assert.True((bool)sharePoint.Item("/Documents/Sub/report.pdf")["CheckedOut"]);
        Assert.True(helper.CheckInItem(sharePoint.Url, "/Documents/Sub/report.pdf", false));
        Assert.False((bool)sharePoint.Item("/Documents/Sub/report.pdf")["CheckedOut"]);
    }
}
