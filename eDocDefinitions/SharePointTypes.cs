/*
 * Shared types that pass between the SharePoint upload code and its callers. They include
 * delegates for progress, for a licence answer after sign-in and for a saved document; enums for
 * sign-in methods and environments; and plain records for results, tree nodes, targets and
 * templates. ScanCom, for one, puts ListID into an SPSResult before uploading and reads
 * ErrorMessage afterwards.
 */
using System;
using System.Collections.Generic;

namespace eDocDefinitions
{
    public delegate void EventProgress(object sender, int current, int total);
    /// <summary>
    /// Returns "" when no licence check applies, "OK" when it passes, any other text rejects.
    /// </summary>
    public delegate string AuthenticationCompleted(AuthenticationType authenticationType);
    public delegate void DocumentSavedToSharePoint(SPSResult resInfo);

    /// <summary>
    /// Sign-in methods in the order in which detection tries them after atNotDefined; forms
    /// sign-in is tried only before that loop.
    /// </summary>
    public enum AuthenticationType
    {
        /// <summary>
        /// As the first member, atNotDefined is what an unset field of this type holds.
        /// </summary>
        atNotDefined,
        atClaimsBased,
        atAccountCredentials,
        atWindowCredentials,
        atAuthPopupWindow,
        atFormsBasedPreCached
    }

    public enum SharePointEnvironmentType
    {
        /// <summary>
        /// Detect is likewise the value of an unset Environment field.
        /// </summary>
        Detect,
        SharePointOnPremise,
        SharePointOnline
    }

    public enum SharePointOnlineAuthenticationMode
    {
        Legacy,
        CustomerMicrosoftGraph
    }

    public class SharePointAuthenticationOptions
    {
        public SharePointEnvironmentType Environment;
        public SharePointOnlineAuthenticationMode OnlineAuthenticationMode;
        public string TenantId;
        public string ClientId;
        public bool Auth365LogEnabled;

        public bool CustomerAppRegistrationConfigured
        {
            // Both ids must be non-empty; whitespace alone still counts as configured.
            get { return !string.IsNullOrEmpty(TenantId) && !string.IsNullOrEmpty(ClientId); }
        }

        public string CustomerAppRegistrationRequiredMessage
        {
            // The text is the same whatever the ids hold; callers decide when to show it.
            get { return "SharePoint Online requires the customer's app registration: give its Tenant ID and Client ID."; }
        }
    }

    /// <summary>
    /// A file to upload and the properties to set on its item.
    /// </summary>
    public class ResultDocument
    {
        public string FilePath;
        /// <summary>
        /// Created along with each document so that properties can be added at once; ScanCom leaves
        /// it empty.
        /// </summary>
        public ExternalPropertiesCollection PropertiesCollection = new ExternalPropertiesCollection();
    }

    public class SPSResult
    {
        /// <summary>
        /// Starts as "" so that an IsNullOrEmpty check reads as no error until the upload code sets
        /// a message.
        /// </summary>
        public string ErrorMessage = "";
        public bool FilesWasCreated;
        public bool MultipleFiles;
        public bool NoQuestions;
        public bool FileCheckedOut;
        public string ServerURL;
        public string SiteURL;
        public string RootSiteURL;
        public string ServerRelatedDocURL;
        public string ItemID;
        public string ListID;
        public string DefaultEditURL;
    }

    public enum SPNodeType
    {
        ntSite,
        ntSPRoot,
        ntListFolder
    }

    public class SPNodeData
    {
        public string Title;
        public SPNodeType NodeType;
        public bool Explored;
        public Guid UniqID;
        public string ServerURL;
        public string SiteURL;
        public string ServerRelatedURL;
        public string FolderURL;
    }

    public class SharePointData
    {
        public string ServerURL;
        public string SiteURL;
        public string FolderURL;
        public string Custom1;
    }

    public enum ZoneTemplateSource
    {
        tsSharePoint,
        tsSharePointAll
    }

    public class TemplateDefinition
    {
        public string Title;
        public string Comment;
        public string FileName;
        public ZoneTemplateSource Category;
    }

    public class ZoneOCRTemplates
    {
        public ZoneTemplateSource Category;
        public List<TemplateDefinition> Templates = new List<TemplateDefinition>();
    }
}
