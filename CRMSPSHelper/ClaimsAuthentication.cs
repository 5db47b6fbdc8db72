/*
 * Produces CookieContainer objects for requests to a claims-authenticated SharePoint site. Either
 * the site root's cookie string is converted into a container, or the work is handed to
 * ClaimClientContext.
 */
using System;
using System.Net;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

using Microsoft.SharePoint.Client;
using MSDN.Samples.ClaimsAuth;

namespace CRMSPSHelper
{
    public class ClaimsAuthentication
    {
        /// <summary>
        /// Returns null, rather than throwing, when the URL is invalid, no cookie string is found,
        /// or any step fails.
        /// </summary>
        public static System.Net.CookieContainer ExtractAuthCookiesFromUrl(string url)
        {
            try
            {
                var stsUri = new Uri(url);
                var siteRoot = new Uri(stsUri, "/");
                var fedAuth = CookieReader.GetCookie(siteRoot.ToString());
                if(!String.IsNullOrEmpty(fedAuth ))
                {
                    // CookieContainer.SetCookies expects cookies separated by commas, so the
                    // semicolon separators of the cookie string are replaced.
                    fedAuth = fedAuth.Replace( "; ", "," ).Replace( ";", "," );
                    var container = new CookieContainer();
                    container.SetCookies(siteRoot, fedAuth);
                    return container;
                }
            }
            catch
            {
            }
            return null;
        }

        public static System.Net.CookieContainer ClaimAuthorize(string url)
        {
            return ClaimClientContext.GetAuthenticationCookiesContainer(url);
        }

    }
}
