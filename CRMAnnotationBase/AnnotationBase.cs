/*
 * Base class for CRM annotation providers. Its four virtual operations (creating an annotation,
 * running custom actions, setting entity properties and finding a SharePoint location) each return
 * null here, so subclasses supply the real behaviour. Fetching credentials and saving to
 * SharePoint are handed to event handlers that the host assigns; each handler fills in the object
 * it receives. GetCRMMenu loads an XML menu from a settings folder.
 */
using System;
using System.Xml;
using System.IO;
using eDocDefinitions;

namespace CRMAnnotationBase
{
    public delegate void GetCRMCredentialsEvent(CRMAuthData udata);
    public delegate void SaveDocToSharePointLocation(CRMSharePointLocation spLocation);

    /// <summary>
    /// Passed to the OnGetCRMCredentials handler, which must fill these fields in place because the
    /// delegate returns void.
    /// </summary>
    public class CRMAuthData
    {
        public string userName;
        public string userDomain;
        public string userPass;
        public bool domainRequired;
        public bool savedCredentialsAllowed;
        public bool requestCanceledByUser;
    }
    /// <summary>
    /// SaveToSharePoint writes ErrorMessage when no handler is assigned.
    /// </summary>
    public class CRMSharePointLocation {
        public string WebURL;
        public string FolderURL;
        public string ErrorMessage;
        public string FilePath;
    }
    public class AnnotationBase
    {
        public event GetCRMCredentialsEvent OnGetCRMCredentials;
        public event SaveDocToSharePointLocation OnSaveDocToSharePointLocation;

        public virtual string CreateAnnotation(string srvURL1, string srvURL2, string orgName, string filePath, string entityName, Guid entityID)
        {
            return null;
        }

        public virtual CustomActionResult ExecCustomActions(XmlNode actionDefinition, string filePath, ExternalPropertiesCollection docProperties)
        {
            return null;
        }
        public virtual string SetEntityProperties(string srvURL1, string srvURL2, string orgName, string entityName, Guid entityID, ExternalPropertiesCollection docProperties)
        {
            return null;
        }
        public virtual CRMSharePointLocation GetSharePointLocation(string srvURL1, string srvURL2, string orgName, Guid entityID)
        {
            return null;
        }

        public XmlDocument GetCRMMenu(string settingsPath)
        {
            var docPath = Path.Combine(settingsPath,"crmextensions.xml");
            // A missing crmextensions.xml yields null, but a malformed file still makes Load
            // throw.
            if (File.Exists(docPath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(docPath);
                return doc;
            }
            return null;
        }

        protected void SaveToSharePoint(CRMSharePointLocation spLocation)
        {
            // With no subscriber, the failure is reported only through spLocation.ErrorMessage,
            // not an exception, so callers must check that field.
            if (OnSaveDocToSharePointLocation != null)
                OnSaveDocToSharePointLocation(spLocation);
            else spLocation.ErrorMessage = "OnSaveDocToSharePointLocation is not assigned";
        }
        protected void GetCRMCredentials(CRMAuthData aData)
        {
            // With no subscriber, the method returns quietly and aData keeps the values the caller
            // set.
            if (OnGetCRMCredentials != null)
            {
                OnGetCRMCredentials(aData);
                return;
            }
        }
    }
}
