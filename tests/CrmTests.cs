using System;
using System.IO;
using System.Linq;
using System.Xml;
using CRMAnnotationBase;
using CRMAnnotationCreator;
using CRMSPSHelper;
using eDocDefinitions;
using Xunit;

public class CrmTests
{
    private static readonly string ShippedSettings = Path.Combine(Path.GetDirectoryName(typeof(AnnotationCreator).Assembly.Location), "Settings");

    private static string[] Fields(XmlDocument fields)
    {
        return fields.SelectNodes("FIELDS/FIELD").Cast<XmlNode>().Select(f => f["TITLE"].InnerText + "|" + f["INNERNAME"].InnerText + "|" + f["TYPE"].InnerText).ToArray();
    }

    [Fact]
    public void OcrFieldsComeFromTheSettingsFile()
    {
        var helper = new CRMHelper();
        Assert.Equal(new[] { "Account name|name|STRING", "Account number|accountnumber|STRING" }, Fields(helper.GetOCRFields("account", ShippedSettings)));
        Assert.NotNull(new AnnotationBase().GetCRMMenu(ShippedSettings));

        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            Assert.Equal("File crmextensions.xml does not exist", helper.GetOCRFields("account", dir).SelectSingleNode("FIELDS/ERROR").InnerText);
            File.WriteAllText(Path.Combine(dir, "crmextensions.xml"),
                "<CRM><OCRFIELDS><ENTITY><NAME>new_o'brien\"s</NAME><FIELDS><FIELD><TITLE>Code</TITLE><CRMATTRIBUTE>new_code</CRMATTRIBUTE><CRMTYPE>NUM</CRMTYPE></FIELD></FIELDS></ENTITY></OCRFIELDS></CRM>");
            Assert.Equal(new[] { "Code|new_code|NUM" }, Fields(helper.GetOCRFields("new_o'brien\"s", dir)));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SavedCrmCredentialsAreUsedWithoutTheDialog()
    {
        var manager = new UserCredentialsManager("CRMData");
        manager.SaveUserCredentails(new UserCredentials { UserName = "bob", Password = "pw", Domain = "CORP" });
        try
        {
            var data = new CRMAuthData { savedCredentialsAllowed = true, requestCanceledByUser = true };
            new CRMHelper().FillCRMCredentials(data);
            Assert.False(data.requestCanceledByUser);
            Assert.Equal("bob", data.userName);
            Assert.Equal("pw", data.userPass);
            Assert.Equal("CORP", data.userDomain);
        }
        finally
        {
            manager.ClearUserCredentials();
        }
    }

    [Fact]
    public void CancelledCredentialsFailEveryCall()
    {
        var creator = new AnnotationCreator();
        creator.OnGetCRMCredentials += data => data.requestCanceledByUser = true;
        Assert.Equal("Authentication failed", creator.CreateAnnotation("http://crm", "http://crm2", "org", "/tmp/a.pdf", "account", Guid.NewGuid()));
        Assert.Equal("Authentication failed", creator.SetEntityProperties("http://crm", "http://crm2", "org", "account", Guid.NewGuid(), new ExternalPropertiesCollection()));
        Assert.Equal("Authentication failed", creator.GetSharePointLocation("http://crm", "http://crm2", "org", Guid.NewGuid()).ErrorMessage);

        var actions = new XmlDocument();
        actions.LoadXml("<ACTIONS><DISCOVERY>http://crm/XRMServices/2011/Discovery.svc</DISCOVERY><ORGNAME>org</ORGNAME></ACTIONS>");
        var result = creator.ExecCustomActions(actions.DocumentElement, "/tmp/a.pdf", new ExternalPropertiesCollection());
        Assert.Equal(CustomActionResType.Error, result.Result);
        Assert.Equal("Authentication failed", result.ErrorMessage);
    }

    [Fact]
    public void UnreachableServerFailsWhileConnecting()
    {
        string url = "http://127.0.0.1:" + StandInSharePoint.FreePort();
        var creator = new AnnotationCreator();
        creator.OnGetCRMCredentials += data => { data.userName = "bob"; data.userPass = "pw"; data.userDomain = "CORP"; };
        Assert.StartsWith("Error 1: ", creator.CreateAnnotation(url, url, "org", "/tmp/a.pdf", "account", Guid.NewGuid()));
    }
}
