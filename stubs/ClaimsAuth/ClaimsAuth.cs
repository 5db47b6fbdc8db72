// STAND-IN for MSDN.Samples.ClaimsAuth: browser sign-in to a claims-based site and the browser's
// cookie store, which this machine lacks. No cookie is ever stored and sign-in is not available,
// so SharePoint sign-in detection moves on to its other methods.
using System.Collections.Generic;
using System.Net;

namespace MSDN.Samples.ClaimsAuth
{
    public static class CookieReader
    {
        /// <summary>
        /// The browser's cookies for the URL: none here.
        /// </summary>
        public static string GetCookie(string url)
        {
            return null;
        }
    }

    public static class ClaimClientContext
    {
        /// <summary>
        /// Sign-in in a browser window of the given size: not available here, so null.
        /// </summary>
        public static IEnumerable<Cookie> GetAuthenticatedCookies(string url, int width, int height)
        {
            return null;
        }

        public static CookieContainer GetAuthenticationCookiesContainer(string url)
        {
            return null;
        }
    }
}
