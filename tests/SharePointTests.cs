/*
 * Uploads local files through SPSHelper.UploadToSharePoint to a fresh StandInSharePoint, and
 * browses its site, libraries, folders and fields. Document writes a 3000-byte file into the local
 * folder and wraps it with its properties. The tests check the server files, the stored item
 * values and the SPSResult, including the errors for missing fields, missing files, refused
 * writes, SharePoint Online without an app registration, and a saved account under basic
 * authentication.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CRMSPSHelper;
using eDocDefinitions;
using Xunit;

public class SharePointTests : IDisposable
{
    private readonly StandInSharePoint sharePoint = new StandInSharePoint();
    private readonly string local = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public SharePointTests()
    {
        Directory.CreateDirectory(local);
    }

    public void Dispose()
    {
        sharePoint.Dispose();
        Directory.Delete(local, true);
    }

    private ResultDocument Document(string name, params ExternalProperty[] properties)
    {
        string path = Path.Combine(local, name);
        // The bytes cycle from 0 to 255 over 3000 bytes, so the size check shows that the whole
        // file arrived.
        File.WriteAllBytes(path, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
        var document = new ResultDocument { FilePath = path };
        document.PropertiesCollection.Properties.AddRange(properties);
        return document;
    }

    private static ExternalProperty Property(string name, string value, PropertyType type = PropertyType.Text)
    {
        return new ExternalProperty { Name = name, Value = value, PropType = type };
    }

    [Fact]
    public void UploadStoresFilesUnderFriendlyNamesWithTheirProperties()
    {
        var helper = new SPSHelper();
        int progressReports = 0;
        // Each progress call is counted, and two documents are expected to give at least two
        // calls.
        helper.OnProgress += (sender, current, total) => progressReports++;
        var result = new SPSResult();
        // The first document names its field by the title Doc Type, gives the Boolean as 1 and the
        // lookup as item id 7. The second uses the internal name DocType with an escaped value.
        var documents = new List<ResultDocument>
        {
            Document("scan#1.jpg", Property("Doc Type", "Invoice"), Property("Approved", "1", PropertyType.Boolean), Property("Customer", "7", PropertyType.Lookup)),
            Document("scan 2.jpg", Property("DocType", "Order%20form"), Property("Approved", "true", PropertyType.Boolean))
        };

        helper.UploadToSharePoint(documents, result, sharePoint.Url, sharePoint.Url, "/Documents/Sub", false);

        Assert.Equal("", result.ErrorMessage);
        Assert.True(result.FilesWasCreated);
        Assert.True(result.MultipleFiles);
        // The # in scan#1.jpg becomes an underscore, while the space in scan 2.jpg is kept.
        Assert.True(File.Exists(sharePoint.FilePath("/Documents/Sub/scan_1.jpg")));
        Assert.Equal(3000, new FileInfo(sharePoint.FilePath("/Documents/Sub/scan 2.jpg")).Length);
        var first = sharePoint.Values("/Documents/Sub/scan_1.jpg");
        Assert.Equal("Invoice", (string)first["DocType"]);
        Assert.True((bool)first["Approved"]);
        // The lookup is stored as an object whose LookupId is the given id, 7.
        Assert.Equal(7, (int)first["Customer"]["LookupId"]);
        var second = sharePoint.Values("/Documents/Sub/scan 2.jpg");
        Assert.Equal("Order form", (string)second["DocType"]);
        Assert.False((bool)second["Approved"]);
        // The result describes the last uploaded document. NextId starts at 2, so scan_1.jpg
        // becomes item 2 and scan 2.jpg item 3, which also ends the edit URL.
        Assert.Equal("/Documents/Sub/scan 2.jpg", result.ServerRelatedDocURL);
        Assert.Equal("3", result.ItemID);
        Assert.Equal(sharePoint.DocumentsId.ToString(), result.ListID);
        Assert.Equal(sharePoint.Url + "/Documents/Forms/EditForm.aspx?ID=3", result.DefaultEditURL);
        Assert.Equal(sharePoint.Url, result.RootSiteURL);
        Assert.True(progressReports >= 2);
    }

    [Fact]
    public void MissingFieldFailsOnlyAfterTheMarker()
    {
        var helper = new SPSHelper();
        var result = new SPSResult();
        // The folder is given as Documents without a leading slash, and without the marker the
        // unknown field is skipped while DocType is still written.
        helper.UploadToSharePoint(new List<ResultDocument> { Document("a.pdf", Property("NoSuchField", "x"), Property("DocType", "Kept")) }, result, sharePoint.Url, sharePoint.Url, "Documents", false);
        Assert.Equal("", result.ErrorMessage);
        Assert.Equal("Kept", (string)sharePoint.Values("/Documents/a.pdf")["DocType"]);

        result = new SPSResult { NoQuestions = true };
        // With the displayproperror property placed first and NoQuestions set, the unknown field
        // after it fails the upload with a message.
        helper.UploadToSharePoint(new List<ResultDocument> { Document("b.pdf", Property("displayproperror", ""), Property("NoSuchField", "x")) }, result, sharePoint.Url, sharePoint.Url, "Documents", false);
        Assert.Equal("One of the properties does not exist in the destination library", result.ErrorMessage);
    }

    [Fact]
    public void EmptyBatchIsNoErrorAndMissingFileOrRefusedPutStopsTheBatch()
    {
        var helper = new SPSHelper();
        var result = new SPSResult { FilesWasCreated = true };
        // An empty list resets FilesWasCreated to false and leaves the error message empty.
        helper.UploadToSharePoint(new List<ResultDocument>(), result, sharePoint.Url, sharePoint.Url, "/Documents", false);
        Assert.False(result.FilesWasCreated);
        Assert.Equal("", result.ErrorMessage);

        var missing = new ResultDocument { FilePath = Path.Combine(local, "missing.pdf") };
        // The missing file comes first, so c.pdf after it is never uploaded and the error names
        // the missing file.
        helper.UploadToSharePoint(new List<ResultDocument> { missing, Document("c.pdf") }, result, sharePoint.Url, sharePoint.Url, "/Documents", false);
        Assert.False(result.FilesWasCreated);
        Assert.Contains("missing.pdf", result.ErrorMessage);
        Assert.False(File.Exists(sharePoint.FilePath("/Documents/c.pdf")));

        // Loose exists as a folder on the server's disk but not as a list, so the write is
        // answered with status 409.
        Directory.CreateDirectory(sharePoint.FilePath("/Loose"));
        result = new SPSResult { NoQuestions = true };
        helper.UploadToSharePoint(new List<ResultDocument> { Document("e.pdf") }, result, sharePoint.Url, sharePoint.Url, "/Loose", false);
        Assert.False(result.FilesWasCreated);
        Assert.Contains("409", result.ErrorMessage);
    }

    [Fact]
    public void SharePointOnlineWithoutAppRegistrationFailsBeforeAnyRequest()
    {
        var result = new SPSResult();
        // A sharepoint.com site with no app registration gives the customer app registration
        // message from SharePointAuthenticationOptions.
        new SPSHelper().UploadToSharePoint(new List<ResultDocument> { Document("d.pdf") }, result, "https://contoso.sharepoint.com", "https://contoso.sharepoint.com/sites/x", "/Shared Documents", false);
        Assert.False(result.FilesWasCreated);
        Assert.Equal(new SharePointAuthenticationOptions().CustomerAppRegistrationRequiredMessage, result.ErrorMessage);
    }

    [Fact]
    public void BrowseSiteLibrariesFoldersAndFields()
    {
        var helper = new SPSHelper();
        var site = new SPNodeData();
        Assert.Equal("OK", helper.GetSiteData(sharePoint.Url, false, site));
        Assert.Equal("Team site", site.Title);
        Assert.Equal(SPNodeType.ntSite, site.NodeType);
        Assert.Equal(sharePoint.Url, site.ServerURL);

        var libraries = new SortedDictionary<string, SPNodeData>();
        helper.GetSiteLibraries(sharePoint.Url, false, libraries);
        // Only Documents is listed; the hidden library, Site Collection Images and the Tasks list
        // with BaseTemplate 100 are all left out.
        Assert.Equal(new[] { "Documents" }, libraries.Keys);
        Assert.Equal("/Documents", libraries["Documents"].ServerRelatedURL);
        Assert.Equal(sharePoint.DocumentsId, libraries["Documents"].UniqID);

        var folders = new SortedDictionary<string, SPNodeData>();
        helper.GetSubFolders(libraries["Documents"], false, folders);
        Assert.Equal(new[] { "Sub" }, folders.Keys);
        Assert.Equal("/Documents/Sub", folders["Sub"].ServerRelatedURL);

        // FolderExists returns an empty string for a folder that exists and a message otherwise.
        Assert.Equal("", helper.FolderExists(folders["Sub"], false));
        Assert.NotEqual("", helper.FolderExists(new SPNodeData { SiteURL = sharePoint.Url, ServerRelatedURL = "/Documents/None" }, false));

        Assert.Equal(sharePoint.DocumentsId, helper.GetListId(sharePoint.Url, "Documents"));
        Assert.Throws<ApplicationException>(() => helper.GetListId(sharePoint.Url, "No such list"));

        var fields = helper.GetLibraryFields(sharePoint.Url, sharePoint.DocumentsId, false);
        Assert.Equal("", fields.SelectSingleNode("FIELDS/ERROR").InnerText);
        var found = fields.SelectNodes("FIELDS/FIELD").Cast<System.Xml.XmlNode>()
            .Select(f => f["INNERNAME"].InnerText + ":" + f["TITLE"].InnerText + ":" + f["TYPE"].InnerText);
        // Only DocType and Amount, the visible Text and Currency fields, are listed, as STRING and
        // NUM. Title, Modified, Created, Name, the Boolean and lookup fields, Secret and _Internal
        // are not.
        Assert.Equal(new[] { "DocType:Doc Type:STRING", "Amount:Amount:NUM" }, found);
    }

    [Fact]
    public void SavedAccountPassesBasicAuthentication()
    {
        using (var secured = new StandInSharePoint("alice:secret"))
        {
            // The account is saved under CRMSPSHelper, and SPSHelper is expected to send it to the
            // server that requires basic authentication.
            var manager = new UserCredentialsManager("CRMSPSHelper");
            manager.SaveUserCredentails(new UserCredentials { UserName = "alice", Password = "secret", Domain = "CORP" });
            try
            {
                var site = new SPNodeData();
                Assert.Equal("OK", new SPSHelper().GetSiteData(secured.Url, false, site));
                Assert.Equal("Team site", site.Title);
            }
            finally
            {
                // Clearing the saved account keeps it from reaching later tests.
                manager.ClearUserCredentials();
            }
        }
    }
}
