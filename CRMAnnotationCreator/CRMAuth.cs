/*
 * Builds credentials by raising OnGetCredentials with a UserAuthData for the handler to fill in.
 * It then asks the discovery service at the given URL for the user's organizations, picks the one
 * whose unique, URL or friendly name matches without regard to case, and opens an
 * OrganizationServiceProxy at that organization's service endpoint. The three-argument overload
 * asks for credentials once and retries with the second URL when anything in the first attempt
 * throws. Logging stays off until SetLogStatus turns it on.
 */
using System;
using System.Linq;
using System.Net;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Discovery;

namespace CRMAnnotationCreator
{
    public delegate void GetCredentialsEvent(UserAuthData udata);

    /// <summary>
    /// Connects to a CRM organization: asks for credentials through OnGetCredentials, finds the
    /// organization through the discovery service and opens its organization service.
    /// </summary>
    public class CRMAuth
    {
        /// <summary>
        /// When no handler is attached, the credentials are built from whatever a new UserAuthData
        /// holds.
        /// </summary>
        public event GetCredentialsEvent OnGetCredentials;

        private bool mLog = false;
        /// <summary>
        /// Joined to the date by plain concatenation, so a folder path needs its trailing
        /// separator.
        /// </summary>
        private string mLogPath = "";

        public void SetLogStatus(bool log, string logPath)
        {
            mLog = log;
            mLogPath = logPath;
        }

        /// <summary>
        /// Null when the user cancels the credentials request.
        /// </summary>
        public OrganizationServiceProxy GetOrganizationService(string discoveryUrl, string orgName)
        {
            ClientCredentials credentials = GetCredentials();
            return credentials == null ? null : Connect(discoveryUrl, orgName, credentials);
        }

        /// <summary>
        /// As above; the second discovery URL is tried when the first cannot be reached.
        /// </summary>
        public OrganizationServiceProxy GetOrganizationService(string discoveryUrl1, string discoveryUrl2, string orgName)
        {
            ClientCredentials credentials = GetCredentials();
            if (credentials == null)
                return null;
            try
            {
                // Any exception here leads to the second URL, including an organization that is
                // not found; an exception from the second URL reaches the caller, and the first
                // one is only logged.
                return Connect(discoveryUrl1, orgName, credentials);
            }
            catch (Exception ex)
            {
                WriteToLog("GetOrganizationService. " + discoveryUrl1 + " failed: " + ex.Message + "; trying " + discoveryUrl2);
                return Connect(discoveryUrl2, orgName, credentials);
            }
        }

        private ClientCredentials GetCredentials()
        {
            UserAuthData udata = new UserAuthData();
            udata.domainRequired = true;
            udata.savedCredentialsAllowed = true;
            if (OnGetCredentials != null)
                OnGetCredentials(udata);
            if (udata.requestCanceledByUser)
            {
                WriteToLog("GetCredentials. Canceled by user");
                return null;
            }
            ClientCredentials credentials = new ClientCredentials();
            credentials.Windows.ClientCredential = new NetworkCredential(udata.userName, udata.userPass, udata.userDomain);
            credentials.UserName.UserName = string.IsNullOrEmpty(udata.userDomain) ? udata.userName : udata.userDomain + "\\" + udata.userName;
            credentials.UserName.Password = udata.userPass;
            return credentials;
        }

        private OrganizationServiceProxy Connect(string discoveryUrl, string orgName, ClientCredentials credentials)
        {
            WriteToLog("Connect. Discovery: " + discoveryUrl + "; organization: " + orgName);
            OrganizationDetail organization;
            // The using block disposes the discovery proxy once the organization list has been
            // read, before the organization proxy is opened.
            using (DiscoveryServiceProxy discovery = new DiscoveryServiceProxy(new Uri(discoveryUrl), null, credentials, null))
            {
                RetrieveOrganizationsResponse response = (RetrieveOrganizationsResponse)discovery.Execute(new RetrieveOrganizationsRequest());
                // The first organization matching any of the three names wins; if none matches,
                // the result is null and is turned into an exception below.
                organization = response.Details.FirstOrDefault(o => string.Equals(o.UniqueName, orgName, StringComparison.OrdinalIgnoreCase) || string.Equals(o.UrlName, orgName, StringComparison.OrdinalIgnoreCase) || string.Equals(o.FriendlyName, orgName, StringComparison.OrdinalIgnoreCase));
            }
            if (organization == null)
                throw new ApplicationException("Organization " + orgName + " not found");
            // The returned proxy is not disposed here, so its lifetime belongs to the caller.
            return new OrganizationServiceProxy(new Uri(organization.Endpoints[EndpointType.OrganizationService]), null, credentials, null);
        }

        private void WriteToLog(string info)
        {
            if (!mLog) return;
            // Any write error is swallowed so that logging cannot break a connection attempt.
            try
            {
                DateTime dtNow = DateTime.Now;
                // Month and day are not zero-padded, so the part after the year has two to four
                // digits.
                string logFileName = mLogPath + dtNow.Year.ToString() + dtNow.Month.ToString() + dtNow.Day.ToString() + ".log";
                System.IO.File.AppendAllText(logFileName, DateTime.Now.ToString() + ":  CRMAuth: " + info + Environment.NewLine);
            }
            catch { }
        }
    }
}
