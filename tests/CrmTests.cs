/*
 * Tests the CRM helpers. OCR fields are read from crmextensions.xml in the shipped or a temporary
 * settings folder. Credentials saved under "CRMData" fill CRMAuthData without a prompt.
 * AnnotationCreator entry points report "Authentication failed" when the credentials handler
 * cancels, or an "Error 1: " message when the server cannot be reached. The private ExecCRMAction
 * is invoked by reflection against a recording IOrganizationService.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using CRMAnnotationBase;
using CRMAnnotationCreator;
using CRMSPSHelper;
using eDocDefinitions;
using Xunit;

public class CrmTests
{
    private static readonly string ShippedSettings = Path.Combine(Path.GetDirectoryName(typeof(AnnotationCreator).Assembly.Location), "Settings");

    /// <summary>
    /// Each FIELD becomes one "TITLE|INNERNAME|TYPE" string, so a whole field list can be compared
    /// in one assertion.
    /// </summary>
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
            // A folder without the file yields an ERROR node inside FIELDS instead of an
            // exception.
            Assert.Equal("File crmextensions.xml does not exist", helper.GetOCRFields("account", dir).SelectSingleNode("FIELDS/ERROR").InnerText);
            // The entity name holds both an apostrophe and a double quote. The next assertion
            // shows it is still matched exactly, and that CRMATTRIBUTE and CRMTYPE come back as
            // INNERNAME and TYPE.
            File.WriteAllText(Path.Combine(dir, "crmextensions.xml"),
                "<CRM><OCRFIELDS><ENTITY><NAME>new_o'brien\"s</NAME><FIELDS><FIELD><TITLE>Code</TITLE><CRMATTRIBUTE>new_code</CRMATTRIBUTE><CRMTYPE>NUM</CRMTYPE></FIELD></FIELDS></ENTITY></OCRFIELDS></CRM>");
            Assert.Equal(new[] { "Code|new_code|NUM" }, Fields(helper.GetOCRFields("new_o'brien\"s", dir)));
        }
        finally
        {
            // The recursive delete also removes the written crmextensions.xml.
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
            // requestCanceledByUser starts as true, so the later false proves FillCRMCredentials
            // reset it after finding saved credentials.
            var data = new CRMAuthData { savedCredentialsAllowed = true, requestCanceledByUser = true };
            new CRMHelper().FillCRMCredentials(data);
            Assert.False(data.requestCanceledByUser);
            Assert.Equal("bob", data.userName);
            Assert.Equal("pw", data.userPass);
            Assert.Equal("CORP", data.userDomain);
        }
        finally
        {
            // The saved credentials are cleared even on failure, so they cannot leak into other
            // tests.
            manager.ClearUserCredentials();
        }
    }

    [Fact]
    public void CancelledCredentialsFailEveryCall()
    {
        var creator = new AnnotationCreator();
        // Every call below asks this handler for credentials, and the cancel flag makes each one
        // fail. GetSharePointLocation and ExecCustomActions carry the message in ErrorMessage;
        // ExecCustomActions also sets the result to Error.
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
        // Credentials are supplied here, so any failure comes from the connection attempt, which
        // is reported with the "Error 1: " prefix.
        creator.OnGetCRMCredentials += data => { data.userName = "bob"; data.userPass = "pw"; data.userDomain = "CORP"; };
        Assert.StartsWith("Error 1: ", creator.CreateAnnotation(url, url, "org", "/tmp/a.pdf", "account", Guid.NewGuid()));
    }

    /// <summary>
    /// Records Create, Update and Delete calls as text. Retrieve returns an entity with the
    /// requested name and id. Every other member throws NotSupportedException, so an unexpected
    /// call fails the test.
    /// </summary>
    private class RecordingService : Microsoft.Xrm.Sdk.IOrganizationService
    {
        public readonly List<string> Calls = new List<string>();
        public Guid Create(Microsoft.Xrm.Sdk.Entity entity) { Calls.Add("Create " + entity.LogicalName); return Guid.NewGuid(); }
        public Microsoft.Xrm.Sdk.Entity Retrieve(string entityName, Guid id, Microsoft.Xrm.Sdk.Query.ColumnSet columnSet) => new Microsoft.Xrm.Sdk.Entity(entityName) { Id = id };
        /// <summary>
        /// The recorded text is the id of the EntityReference stored in regardingobjectid, which
        /// lets the test check which parent the update linked to.
        /// </summary>
        public void Update(Microsoft.Xrm.Sdk.Entity entity) => Calls.Add("Update " + ((Microsoft.Xrm.Sdk.EntityReference)entity["regardingobjectid"]).Id);
        public void Delete(string entityName, Guid id) => Calls.Add("Delete " + entityName);
        public Microsoft.Xrm.Sdk.OrganizationResponse Execute(Microsoft.Xrm.Sdk.OrganizationRequest request) => throw new NotSupportedException();
        public void Associate(string entityName, Guid entityId, Microsoft.Xrm.Sdk.Relationship relationship, Microsoft.Xrm.Sdk.EntityReferenceCollection relatedEntities) => throw new NotSupportedException();
        public void Disassociate(string entityName, Guid entityId, Microsoft.Xrm.Sdk.Relationship relationship, Microsoft.Xrm.Sdk.EntityReferenceCollection relatedEntities) => throw new NotSupportedException();
        public Microsoft.Xrm.Sdk.EntityCollection RetrieveMultiple(Microsoft.Xrm.Sdk.Query.QueryBase query) => throw new NotSupportedException();
    }

    [Fact]
    public void CreateActionLinksToItsParentAndCreatesNothingWithoutOne()
    {
        var action = new XmlDocument();
        action.LoadXml("<ACTION><ACTIONTYPE>CREATE</ACTIONTYPE><ENTITY>task</ENTITY><PARENTIDFIELD>regardingobjectid</PARENTIDFIELD></ACTION>");
        // ExecCRMAction is a non-public instance method taking the service, the action element,
        // the file path, the properties and the parent entity, in that order.
        MethodInfo run = typeof(AnnotationCreator).GetMethod("ExecCRMAction", BindingFlags.Instance | BindingFlags.NonPublic);
        var parent = new Microsoft.Xrm.Sdk.Entity("account") { Id = Guid.NewGuid() };

        var service = new RecordingService();
        var result = (CustomActionResult)run.Invoke(new AnnotationCreator(), new object[] { service, action.DocumentElement, "/tmp/a.pdf", new ExternalPropertiesCollection(), parent });
        Assert.Equal(CustomActionResType.Success, result.Result);
        // The task is created first and then updated with the parent's id in the PARENTIDFIELD
        // attribute.
        Assert.Equal(new[] { "Create task", "Update " + parent.Id }, service.Calls);

        service = new RecordingService();
        // With a null parent the action returns an Error result prefixed "Action CREATE. ", and
        // the service receives no calls at all.
        result = (CustomActionResult)run.Invoke(new AnnotationCreator(), new object[] { service, action.DocumentElement, "/tmp/a.pdf", new ExternalPropertiesCollection(), null });
        Assert.Equal(CustomActionResType.Error, result.Result);
        Assert.StartsWith("Action CREATE. ", result.ErrorMessage);
        Assert.Empty(service.Calls);
    }
}
