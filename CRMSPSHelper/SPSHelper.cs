/*
 * Handles SharePoint work for this program: uploading documents, downloading files, writing
 * metadata, browsing sites, libraries and folders, and storing OCR templates. Most public methods
 * open a ClientContext and call AuthenticateClientContext, which attaches a bearer token, cookies
 * or Windows/network credentials before any CSOM queries run. When authentication fails, the
 * reason goes into mLastAuthenticationError, which GetAuthenticationErrorMessage reads afterwards.
 * Uploads to SharePoint Online go through Microsoft Graph. Other uploads use
 * DetectAuthenticationMethod, then raw HTTP PUT requests, then a metadata pass. Several calls also
 * change process-wide state: ServicePointManager settings, the certificate callback, the default
 * proxy and the static token logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint.Client;
using eDocDefinitions;
using System.Xml;
using System.Security;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;

using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;



namespace CRMSPSHelper
{
    /// <summary>
    /// An instance holds only two pieces of state: the log folder and the last authentication
    /// error. Calls running at the same time on one instance therefore share that error text. Each
    /// operation builds its own ClientContext inside a using block, so the context is disposed
    /// before the method returns.
    /// </summary>
    public class SPSHelper
    {

        #region events
        /// <summary>
        /// Raised during raw PUT uploads with the current and total number of 1 KB units. During
        /// Graph uploads it is raised with fixed steps instead: 1 of 3 and 3 of 3 for each file.
        /// Handlers run synchronously on the uploading thread.
        /// </summary>
        public event EventProgress OnProgress;
        /// <summary>
        /// Invoked once authentication has worked, with the detected method. A result of "" or "OK"
        /// lets the operation continue. Any other text becomes the message of an
        /// ApplicationException thrown from AuthenticateClientContext.
        /// </summary>
        public event AuthenticationCompleted OnAuthenticationCompleted;
        public event DocumentSavedToSharePoint OnSavedToSPD;
        #endregion

        /// <summary>
        /// The outcome of one probe request. A non-authorized result makes
        /// DetectAuthenticationMethod try the next method, an error stops detection with a message,
        /// and success ends detection.
        /// </summary>
        private enum AuthenticationResultType
        {
            atNonAuthorized = 0, atError = 1, atSuccess = 2
        }
        /// <summary>
        /// Returned by TryAuthentication. ErrorMessage holds the WebException or other exception
        /// text when a probe fails.
        /// </summary>
        private class AuthenticationResult
        {
            public AuthenticationResultType Result;
            public string ErrorMessage = "";
        }
        /// <summary>
        /// Carries the chosen authentication from detection through the raw upload and the metadata
        /// pass. Which member is used depends on the method: AccessToken for bearer requests,
        /// Cookies for claims-based and cached forms authentication, and Credentials for the
        /// credential methods. RealUploadToSharePoint and SetDocumentPropertiesAndFillResultInfo
        /// also write ErrorMessage, so it acts as an output channel for the later steps.
        /// </summary>
        private class AuthenticationData
        {
            public CookieContainer Cookies;
            public ICredentials Credentials = null;
            /// <summary>
            /// Starts at atNotDefined. DetectAuthenticationMethod increments this value, so the
            /// declared order of the AuthenticationType values decides which method is tried next.
            /// </summary>
            public AuthenticationType CurrentAuthentication = AuthenticationType.atNotDefined;
            public string AccessToken = "";
            public bool Authenticated = false;
            public string ErrorMessage = "";
        }

        /// <summary>
        /// An empty value means file logging is off. SetLogStatus sets it to a folder path ending
        /// in a backslash, but only when log.txt exists beside the assembly.
        /// </summary>
        private string mLogPath = "";
        /// <summary>
        /// Cleared at the start of every AuthenticateClientContext call and filled when it fails.
        /// GetAuthenticationErrorMessage reads it, so it must be read before another authentication
        /// call runs on the same instance.
        /// </summary>
        private string mLastAuthenticationError = "";



        /// <summary>
        /// Sets up logging and process-wide networking defaults. The ServicePointManager values
        /// apply to every later request in the process, not only to requests made by this helper.
        /// </summary>
        public SPSHelper()
        {
            // SetLogStatus runs first so that WriteToLog works for the rest of the instance's
            // life.
            SetLogStatus();

            // UploadToSharePoint later sets this back to false, so the value in effect depends on
            // which of the two ran last.
            ServicePointManager.Expect100Continue = true;


            //Set cert. policy
            ServicePointManager.SecurityProtocol
                = SecurityProtocolType.Tls12;
            // SecurityProtocol is assigned above rather than OR-ed, so TLS 1.2 is the only
            // protocol enabled for the process. The high connection limit set here is narrowed to
            // 1 per upload request in RealUploadToSharePoint.
            ServicePointManager.DefaultConnectionLimit = 9999;
        }


        /// <summary>
        /// Bezpośredni upload na SP
        /// </summary>
        /// <param name="docURL">Adres docelowy pliku na SP</param>
        /// <param name="auth">Dane autentykacji</param>
        /// <param name="data">Plik</param>
        /// <returns></returns>
        private bool RealUploadToSharePoint(string docURL, AuthenticationData auth, Byte[] data)
        {
            // Akceptuje tylko poprawne certyfikaty HTTPS
            ServicePointManager.ServerCertificateValidationCallback = delegate (Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
            {
                // The callback is stored in a process-wide property, so it replaces any earlier
                // callback and applies to every HTTPS request until it is changed again. A
                // certificate with any name, chain or availability error makes the request throw.
                return (errors == SslPolicyErrors.None);
            };

            // Uploads by writing the bytes as the raw body of a PUT to docURL, which already
            // includes the target folder and file name. The response body is read and thrown away.
            // Only exceptions from GetResponse turn into false, with the message stored in
            // auth.ErrorMessage. Exceptions raised while opening or writing the request stream are
            // not caught here and reach the caller.
            HttpWebRequest request = System.Net.WebRequest.Create(docURL) as HttpWebRequest;

            request.Method = "PUT";
            request.Accept = "*/*";
            // Authentication is chosen in priority order just below. A non-empty AccessToken wins.
            // Next come cookies, for claims-based or cached forms authentication. Otherwise the
            // request uses Credentials, which hold network or default Windows credentials.
            request.ContentType = "multipart/form-data; charset=utf-8";

            //Inicjuję autentykacje, dane z poprzedniego sprawdzania
            if (!string.IsNullOrEmpty(auth.AccessToken))
                request.Headers.Add("Authorization", "Bearer " + auth.AccessToken);
            else if (auth.CurrentAuthentication == AuthenticationType.atClaimsBased || auth.CurrentAuthentication == AuthenticationType.atFormsBasedPreCached)
                request.CookieContainer = auth.Cookies;
            else
                request.Credentials = auth.Credentials;

            // // nagłówki HTTP
            request.AllowAutoRedirect = false;
            request.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";
            request.Headers.Add("Accept-Language", "en-us");
            // Translate: F asks the server for the raw resource instead of a processed one.
            // Overwrite: T is the WebDAV overwrite flag.
            request.Headers.Add("Translate", "F");
            request.Headers.Add("Cache-Control", "no-cache");
            request.Headers.Add("Overwrite", "T");

            // Each request uses a new connection with keep-alive off. Timeout covers
            // GetRequestStream and GetResponse, while ReadWriteTimeout covers each single stream
            // write or read; both are 60 seconds.
            request.KeepAlive = false;
            request.Timeout = 60000;
            request.ReadWriteTimeout = 60000;

            request.ProtocolVersion = HttpVersion.Version10; //400 error występuje w niektórych wypadkach chmury O365 SPO i nie ma na to rady poza przejściem na HTTP 1.0
            request.ServicePoint.ConnectionLimit = 1;  // To obchodzi błąd 400 czasem występujący, przy dużej ilości plików do UPL, przy SpExplorerReplacement.exe

            // wysyłanie żądania
            request.ContentLength = data.Length;
            // The body goes out in 10 KB writes, while progress is reported in 1 KB units. A
            // 25,600-byte file is written as 10,240, 10,240 and 5,120 bytes, and OnProgress
            // receives 0, 10 and 20 of 25. The current value is the offset before each write, so
            // the last report stays below the total. A file under 1 KB reports 0 of 0.
            int BufSize = 10 * 1024;
            using (Stream stream = request.GetRequestStream())
            {
                int totalChunks = data.Length / 1024;
                for (int bytesSent = 0; bytesSent < data.Length; bytesSent += BufSize)
                {
                    int bytForSend;
                    if (data.Length - bytesSent > BufSize)
                        bytForSend = BufSize;
                    else
                        bytForSend = data.Length - bytesSent;

                    stream.Write(data, bytesSent, bytForSend);

                    if (OnProgress != null)
                    {
                        int currChunk = bytesSent / 1024;
                        OnProgress(this, currChunk, totalChunks);
                    }
                }
                stream.Flush();
            }

            // Przeczytanie odpowiedzi
            try
            {
                // A 4xx or 5xx status makes GetResponse throw a WebException, which the catch
                // below handles. Redirects are not followed because AllowAutoRedirect is off.
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream dataStream = response.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(dataStream);
                        reader.ReadToEnd();
                        dataStream.Close();
                    }
                    // Close the response object
                    response.Close();
                }
                // Reaching this line means the server answered without an error status; the body
                // itself is not checked.
                return true;
            }
            catch (Exception e)
            {
                WriteToLog("RealUpload Exception. Message: " + e.Message);
                // The message travels back through auth.ErrorMessage because the return value is
                // only a bool.
                auth.ErrorMessage = e.Message;
                return false;
            }

        }


        /// <summary>
        /// Sprawdza prawdywość ciasteczek do formasów na danym SP
        /// </summary>
        private bool TryFormsAuthenticationCookies(string siteURL, CookieContainer cookies)
        {
            // Checks the cookies by running one CSOM query for the site, with the cookie container
            // attached to every request. Any failure, including the server rejecting the cookies,
            // returns false. The using block disposes the context on every path.
            try
            {
                using (ClientContext clientContext = new ClientContext(siteURL))
                {
                    try
                    {
                        // The handler is attached before ExecuteQuery, so the given container
                        // replaces whatever container the executor created for the request.
                        clientContext.ExecutingWebRequest +=
                            delegate (object sender, WebRequestEventArgs e)
                            {
                                e.WebRequestExecutor.WebRequest.CookieContainer = cookies;
                            };
                    }
                    catch (Exception)
                    {
                        if (clientContext != null)
                            clientContext.Dispose();
                        return false;
                    }

                    Site oSite = clientContext.Site;
                    clientContext.Load(oSite);
                    clientContext.ExecuteQuery();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Tries cached authentication cookies for siteURL first. If those fail, it asks
        /// ClaimClientContext for new cookies and checks them with TryFormsAuthenticationCookies.
        /// Success sets Authenticated and atFormsBasedPreCached on authData. It returns false only
        /// when no new cookies come back. When checking fails or an exception is logged, it still
        /// returns true with Authenticated left false, and DetectAuthenticationMethod then moves on
        /// to the other methods.
        /// </summary>
        private bool GetFormsAuthentication(string siteURL, AuthenticationData authData)
        {
            try
            {
                // Czy posiadamy już uwierzytelniające nas Cookies
                authData.Cookies = ClaimsAuthentication.ExtractAuthCookiesFromUrl(siteURL);

                // Czy ciasteczka sa prawdziwe
                if (authData.Cookies != null)
                {
                    if (TryFormsAuthenticationCookies(siteURL, authData.Cookies))
                    {
                        authData.Authenticated = true;
                        authData.CurrentAuthentication = AuthenticationType.atFormsBasedPreCached;
                        return true;
                    }
                }

                // Jeżeli nie to pobierz nowe
                var authCookie = MSDN.Samples.ClaimsAuth.ClaimClientContext.GetAuthenticatedCookies(siteURL, 400, 300);

                // Jeżeli nie ma nowego to WYP 
                if (authCookie == null)
                    return false;

                // The returned cookies go into a fresh container, replacing the cached one that
                // failed the check.
                authData.Cookies = new CookieContainer();
                foreach (Cookie cookie in authCookie)
                {
                    authData.Cookies.Add(cookie);
                }

                // Sprawdzam
                if (TryFormsAuthenticationCookies(siteURL, authData.Cookies))
                {
                    authData.Authenticated = true;
                    authData.CurrentAuthentication = AuthenticationType.atFormsBasedPreCached;
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteToLog("Error GetFormsAuthentication: " + ex.Message);
            }

            return true;
        }

        

        /// <summary>
        /// Próbuje się uwierzytelnić używając rożnych metod
        /// </summary>
        /// <returns>dane uwierzytelniania</returns>
        private AuthenticationData DetectAuthenticationMethod(string sFullURL, string siteURL, bool useFormsAuth, SharePointAuthenticationOptions authOptions = null)
        {
            // Finds a working authentication by probing sFullURL with one method after another.
            // Forms authentication is tried only when useFormsAuth is set. After that, the loop
            // advances CurrentAuthentication through the cases in the switch: claims-based
            // cookies, stored account credentials, default Windows credentials and a credentials
            // dialog, reached in the declared order of AuthenticationType. On success,
            // Authenticated is set. On failure, ErrorMessage holds the server error, or is empty
            // when the user cancelled the dialog.
            WriteAuth365Log(authOptions, "Legacy authentication detection start. FullURL=" + sFullURL + "; SiteURL=" + siteURL + "; UseFormsAuth=" + useFormsAuth.ToString());

            AuthenticationData authData = new AuthenticationData();
            authData.CurrentAuthentication = AuthenticationType.atNotDefined;

            // Forms Based Authentication backward compatibility
            if (useFormsAuth)
            {
                WriteAuth365Log(authOptions, "Legacy authentication detection. Trying forms authentication.");
                // Sprawdź, w wypadku w niepowodzenia biegnij dalej
                if (!GetFormsAuthentication(siteURL, authData))
                {
                    WriteAuth365Log(authOptions, "Legacy authentication detection. Forms authentication failed.");
                    // A false return here means no cookies could be obtained at all, so detection
                    // stops without trying any credentials.
                    return authData;
                }
                if (authData.Authenticated)
                {
                    WriteAuth365Log(authOptions, "Legacy authentication detection. Forms authentication succeeded.");
                    return authData;
                }
            }

            // This one manager is used for loading, clearing and saving remembered credentials
            // throughout the loop below.
            UserCredentialsManager ucm = new UserCredentialsManager("CRMSPSHelper");

            // Each pass tries one method. A continue skips to the next method without probing, and
            // a non-authorized probe also loops. Once the dialog method is reached,
            // CurrentAuthentication stops advancing. The dialog is then shown again after each
            // rejected login, until the user cancels or a probe succeeds or errors.
            while (!authData.Authenticated)
            {
                AuthenticationResult res;
                authData.ErrorMessage = "";
                bool SaveCredentials = false;
                UserCredentials lastCredentials = null;

                if (authData.CurrentAuthentication != AuthenticationType.atAuthPopupWindow)
                    authData.CurrentAuthentication++;

                // If incrementing lands on the forms value, which this loop does not handle, the
                // value is stepped back and the loop ends with Authenticated still false.
                if (authData.CurrentAuthentication == AuthenticationType.atFormsBasedPreCached)
                {
                    WriteAuth365Log(authOptions, "Legacy authentication detection. Forms authentication reached in non-forms flow; stopping.");
                    authData.CurrentAuthentication--;
                    break;
                }

                WriteAuth365Log(authOptions, "Legacy authentication detection. Trying method: " + authData.CurrentAuthentication.ToString());

                switch (authData.CurrentAuthentication)
                {
                    // Claims Based Authentication
                    case AuthenticationType.atClaimsBased:
                        // Sprawdź, czy chmura
                        if (!IsClaimsAuthentication(sFullURL))
                            continue;
                        // Pobierz Cookies z przechowalni
                        authData.Cookies = ClaimsAuthentication.ExtractAuthCookiesFromUrl(sFullURL);

                        // The claims branch is used only when an anonymous request to the URL ends
                        // on the Microsoft login host; otherwise the loop moves to the next
                        // method. Cached cookies are probed first. If they are missing or
                        // rejected, ClaimAuthorize gets new cookies. This branch returns either
                        // way and counts non-null cookies as success without probing again.
                        if (authData.Cookies != null)
                        {   // Jest w przechowalni, spróbuj
                            if (TryAuthentication(sFullURL, authData).Result == AuthenticationResultType.atSuccess)
                            {
                                authData.Authenticated = true;
                                return authData;
                            }
                        }

                        // jeżeli nie ma w przechowalni lub ciasteczka niepoprawne to spróbuj opłynąć Microsoft :P
                        authData.Cookies = ClaimsAuthentication.ClaimAuthorize(sFullURL);
                        if (authData.Cookies != null)
                            authData.Authenticated = true;
                        return authData;


                    // User credentials
                    case AuthenticationType.atAccountCredentials:
                        // Remembered credentials are used only when some exist. If building a
                        // NetworkCredential from them fails, the stored entry is cleared so later
                        // calls do not try it again.
                        lastCredentials = ucm.LoadUserCredentials();
                        if (lastCredentials == null)
                            continue;
                        try
                        {
                            authData.Credentials = new NetworkCredential(lastCredentials.UserName, lastCredentials.Password, lastCredentials.Domain);
                        }
                        catch
                        {

                        }

                        if (authData.Credentials == null)
                        {
                            ucm.ClearUserCredentials();
                            continue;
                        }
                        break;



                    // Windows credentials (AD)
                    case AuthenticationType.atWindowCredentials:
                        // DefaultCredentials carries the current Windows logon identity and is
                        // used for integrated Windows authentication.
                        authData.Credentials = CredentialCache.DefaultCredentials;
                        break;

                    // User popup credentials
                    case AuthenticationType.atAuthPopupWindow:
                        string sSite;
                        int pos = sFullURL.IndexOf("/", 9);
                        if (pos >= 0)
                            sSite = sFullURL.Substring(0, pos);
                        else
                            sSite = sFullURL;

                        frmCredentials fc = new frmCredentials();
                        fc.SiteName = sSite;
                        if (lastCredentials != null)
                        {
                            fc.UserName = lastCredentials.UserName;
                            fc.Password = lastCredentials.Password;
                        }

                        // Cancelling the dialog ends detection with an empty error message.
                        // UploadToSharePoint then reports an empty message, and
                        // GetAuthenticationErrorMessage falls back to its generic text.
                        if (fc.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        {
                            fc.Dispose();
                            authData.ErrorMessage = "";
                            authData.Authenticated = false;
                            return authData;
                        }

                        if (lastCredentials == null)
                            lastCredentials = new UserCredentials();
                        lastCredentials.UserName = fc.UserName;
                        lastCredentials.Password = fc.Password;
                        lastCredentials.Domain = fc.Domain;
                        // RememberMe only matters after a successful probe below, so rejected
                        // credentials are never saved.
                        SaveCredentials = fc.RememberMe;
                        fc.Dispose();
                        try
                        {
                            authData.Credentials = new NetworkCredential(lastCredentials.UserName, lastCredentials.Password, lastCredentials.Domain);
                        }
                        catch
                        {

                        }

                        if (authData.Credentials == null)
                        {
                            continue;
                        }
                        break;
                }

                // The probe sends cookies for the claims-based method and Credentials otherwise.
                // The claims branch always returns or continues before reaching here, so at this
                // point the probe always uses Credentials.
                res = TryAuthentication(sFullURL, authData);
                switch (res.Result)
                {
                    case AuthenticationResultType.atSuccess:
                        authData.Authenticated = true;
                        authData.ErrorMessage = "";
                        // Only credentials typed into the dialog are saved, and only when
                        // RememberMe was ticked. They are also placed in the static
                        // UserCredentialsManager.ucred field, where other code in the process can
                        // read them.
                        if (authData.CurrentAuthentication == AuthenticationType.atAuthPopupWindow)
                        {
                            if (SaveCredentials)
                                ucm.SaveUserCredentails(lastCredentials);
                            UserCredentialsManager.ucred = lastCredentials;
                        }
                        return authData;
                    // Non-authorized leaves Authenticated false, so the while loop tries the next
                    // method or shows the dialog again.
                    case AuthenticationResultType.atNonAuthorized:
                        break;
                    // Any other failure, such as a network error or a 5xx status, stops detection
                    // at once instead of trying more methods.
                    case AuthenticationResultType.atError:
                        authData.ErrorMessage = res.ErrorMessage;
                        return authData;
                }
            }

            return authData;
        }


        /// <summary>
        /// Sprawdza czy zasób zabezpieczony przez ADFS, claims based authentication
        /// </summary>
        /// <param name="sURL">URL zasobu</param>
        /// <returns>true - ADFS</returns>
        private bool IsClaimsAuthentication(string sURL)
        {
            // Detects cloud claims authentication by sending an unauthenticated GET and checking
            // where its redirects end. HttpWebRequest follows redirects by default, so a site that
            // sends anonymous users to the Microsoft sign-in page ends with a ResponseUri on
            // login.microsoftonline.com. Any exception, including a 401 or 403 response, is logged
            // and counted as not claims-based.
            bool IsClaims = false;

            try
            {
                // Akceptuje tylko poprawne certyfikaty HTTPS
                ServicePointManager.ServerCertificateValidationCallback = delegate (Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                {
                    return (errors == SslPolicyErrors.None);
                };

                HttpWebRequest request = System.Net.WebRequest.Create(sURL) as HttpWebRequest;
                request.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";
                request.Timeout = 60000;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                // Przekierowanie na stronę logowania Microsoft oznacza uwierzytelnianie claims
                if (response.ResponseUri.Authority == "login.microsoftonline.com")
                    IsClaims = true;

                response.Close();
            }
            catch (Exception e)
            {
                WriteToLog("IsClaimsAuthentication. Exception: " + e.Message);
            }


            return IsClaims;
        }

        /// <summary>
        /// Próbuje nawiązać połączenie SharePoint używając poszególnych metod
        /// </summary>
        /// <param name="sURL">SiteURL</param>
        /// <param name="authData">Dane uwierzytelniania</param>
        /// <returns>Wynik próby uwierzytelnienia</returns>
        private AuthenticationResult TryAuthentication(string sURL, AuthenticationData authData)
        {
            // Probes sURL with the cookies or credentials in authData and sorts the outcome into
            // one of three results. Success is any other response. Non-authorized covers a sign-in
            // redirect under claims authentication, a final path containing "accessdenied", and
            // HTTP 401 or 403. Error covers every other failure and carries the exception text.
            // res stays null only if creating it throws.
            AuthenticationResult res = null;
            try
            {

                res = new AuthenticationResult();
                try
                {
                    // Akceptuje tylko poprawne certyfikaty HTTPS
                    ServicePointManager.ServerCertificateValidationCallback = delegate (Object obj, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                    {
                        return (errors == SslPolicyErrors.None);
                    };

                    HttpWebRequest request = System.Net.WebRequest.Create(sURL) as HttpWebRequest;
                    if (authData.CurrentAuthentication == AuthenticationType.atClaimsBased)
                        request.CookieContainer = authData.Cookies;
                    else
                        request.Credentials = authData.Credentials;

                    request.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";
                    request.Timeout = 60000;
                    request.KeepAlive = false;

                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                    // Sprawdz czy sciezki zasobu vs wynikowej sa jedakowe, jezeli nie to pod sciezke wynikowa maskuje sie ADFS
                    // Są to dodatkowe zabezpieczenia, bo zdaża się, że system uznaje tenant za on premise a potem w wyniku rozmowy i przeadresowania sciezki sam sobie
                    // zaprzecza  FFS-17.0a7289 z 29.11.2018
                    //
                    // Nowy obrót sprawy!!!!!!!!
                    // SharePoint Online jeżeli niezalogowany maskuje zasób za pomocą strony logowania Microsoft,
                    // jeżeli jest logon dochodzi do przekierowania i podanie ścieżki jeszcze raz z CookieContainerem aby był zwrot zasobu
                    // FFS-17.0a7292 z 22.01.2019
                    if (
                        ((authData.CurrentAuthentication == AuthenticationType.atClaimsBased && response.ResponseUri.Authority == "login.microsoftonline.com"))
                        || response.ResponseUri.AbsolutePath.ToLower().Contains("accessdenied")
                       )
                        res.Result = AuthenticationResultType.atNonAuthorized;
                    else
                        res.Result = AuthenticationResultType.atSuccess;

                    response.Close();

                }
                catch (WebException webEx)
                {
                    int nStatusCode = 0;
                    try
                    {
                        // When the WebException has no response, as with DNS or connection
                        // failures, the cast gives null and reading StatusCode throws. The code
                        // then stays 0 and the result becomes atError.
                        nStatusCode = (int)((HttpWebResponse)webEx.Response).StatusCode;
                    }
                    catch (Exception ex)
                    {
                        WriteToLog("TryAuthentication. Cannot get Status Code: " + ex.Message);
                    }
                    // Jest jakaś odpowiedź od strony serwera informującego o błędzie
                    if (nStatusCode == 401 || nStatusCode == 403)
                        res.Result = AuthenticationResultType.atNonAuthorized;
                    else
                        res.Result = AuthenticationResultType.atError;
                    res.ErrorMessage = webEx.Message;
                    WriteToLog("TryAuthentication. Web Exception. Code: " + nStatusCode.ToString() + "; Message: " + res.ErrorMessage);
                }
                catch (Exception ex)
                {
                    // inny błąd
                    WriteToLog("TryAuthentication. Exception. Message: " + ex.Message);
                    res.Result = AuthenticationResultType.atError;
                    res.ErrorMessage = ex.Message;
                }

            }
            catch (Exception ex)
            {
                WriteToLog("TryAuthentication. Global Exception. Message: " + ex.Message);
            }
            return res;
        }


        /// <summary>
        /// Ustawia metadane dla danego dokumentu
        /// </summary>
        /// <param name="siteUrl">URL strony SharePoint zawierającego dokument</param>
        /// <param name="docId">Unikalny identyfikator dokumentu do zmiany</param>
        /// <param name="properties">Metadane ktore maja byc ustawione</param>
        public void SetDocumentProperties(string siteUrl, Guid docId, List<ExternalProperty> properties)
        {
            // Sets list item fields on the file found by its unique id, in two round trips: one
            // loads the file and one sends the update. Values are assigned exactly as given, with
            // no field-name lookup or type conversion. Each Name must therefore be an internal
            // field name, and each Value must already be in a form the field accepts.
            // Authentication failure throws an ApplicationException, and CSOM errors reach the
            // caller.
            using (ClientContext clientContext = new ClientContext(siteUrl))
            {
                if (!AuthenticateClientContext(siteUrl, clientContext, false,null))
                {
                    throw new ApplicationException("Upload to SharePoint. Authentication failed.");
                }

                Web oWebsite = clientContext.Web;
                Microsoft.SharePoint.Client.File file = oWebsite.GetFileById(docId);
                clientContext.Load(file);
                clientContext.ExecuteQuery();

                var li = file.ListItemAllFields;
                foreach (ExternalProperty prop in properties)
                {
                    li[prop.Name] = prop.Value;
                }

                li.Update();
                clientContext.ExecuteQuery();
            }
        }

        /// <summary>
        /// Główna metoda do uploadowania pliku na SharePoint
        /// </summary>
        /// <param name="documents">Lista dokumentów do umieszczenia na SP</param>
        /// <param name="resInfo">[In/Out] Jak to działa - OUT</param>
        /// <param name="serverURL">http(s)://host - "Jak to działa" podaje Server correcny jako http(s)://xxx</param>
        /// <param name="siteURL">Adres URL strony docelowej gdzie umieścić (http(s)://host/site) "Jak to działa" podaje Site jako puste</param>
        /// <param name="folderURL">Podfolder na stronie docelowej np. "/path/to/destination_document_library_or_subfolder" - "Jak to działa" Folder relative URL</param>
        /// <param name="formsAuthentication">Czy uwierzytelnianie uzytkownika będzie typu Forms</param>
        /// <param name="correctName">[In] Jak to działa - Y = 1</param>
        public void UploadToSharePoint(List<ResultDocument> documents, SPSResult resInfo, string serverURL, string siteURL, string folderURL, bool formsAuthentication, bool correctName = true, SharePointAuthenticationOptions authOptions = null)
        {
            // Uploads each document to siteURL plus folderURL and fills resInfo. For SharePoint
            // Online it hands all documents to UploadToSharePointOnlineWithGraph. Otherwise it
            // authenticates once, PUTs each file's bytes, then runs the metadata pass, stopping at
            // the first failure. resInfo is reused across documents, so its path, item and list
            // fields describe the last document processed. Errors are reported through
            // FilesWasCreated and ErrorMessage, not thrown.
            if (System.Reflection.Assembly.GetEntryAssembly() == null)
            {
                // There is no managed entry assembly when the code is called from unmanaged code.
                // Only in that case are the site and folder URLs URL-decoded before use.
                siteURL = System.Web.HttpUtility.UrlDecode(siteURL);
                folderURL = System.Web.HttpUtility.UrlDecode(folderURL);
            }
            resInfo.ErrorMessage = "";
            // An empty list returns at once with FilesWasCreated false and an empty error message.
            if(documents.Count == 0)
            {
                resInfo.FilesWasCreated = false;
                return;
            }
                
            // Informacje o ścieżkach
            resInfo.FilesWasCreated = true;
            if (documents.Count == 1)
                resInfo.MultipleFiles = false;
            else
                resInfo.MultipleFiles = true;
            resInfo.ServerURL = serverURL;
            resInfo.SiteURL = siteURL;


            AuthenticationData authData = null;

            try
            {
                // For SharePoint Online hosts, normalization may replace null options with options
                // loaded from settings.xml, and it always forces Graph mode. As a result, spOnline
                // effectively selects the Graph path below.
                authOptions = NormalizeSharePointOnlineAuthenticationOptions(siteURL, authOptions);
                bool spOnline = IsSharePointOnline(siteURL, authOptions);
                WriteAuth365Log(authOptions, "UploadToSharePoint start. SiteURL=" + siteURL + "; FolderURL=" + folderURL + "; IsSharePointOnline=" + spOnline.ToString() + "; Mode=" + (authOptions == null ? "null" : authOptions.OnlineAuthenticationMode.ToString()));

                if (spOnline && authOptions != null && authOptions.OnlineAuthenticationMode == SharePointOnlineAuthenticationMode.CustomerMicrosoftGraph)
                {
                    // Without tenant and client configuration, the upload stops with the message
                    // supplied by the options, before any request is made.
                    if (!authOptions.CustomerAppRegistrationConfigured)
                    {
                        WriteAuth365Log(authOptions, "Customer app registration is not configured. TenantId empty=" + string.IsNullOrEmpty(authOptions.TenantId).ToString() + "; ClientId empty=" + string.IsNullOrEmpty(authOptions.ClientId).ToString());
                        resInfo.FilesWasCreated = false;
                        resInfo.ErrorMessage = authOptions.CustomerAppRegistrationRequiredMessage;
                        return;
                    }
                    // FilesWasCreated is cleared up front, so it stays false unless the Graph
                    // upload finishes and sets it back to true.
                    resInfo.FilesWasCreated = false;
                }

                string SPAddress;
                if (!siteURL.EndsWith("/") && !folderURL.StartsWith("/"))
                    SPAddress = siteURL + "/" + folderURL;
                else if (siteURL.EndsWith("/") && folderURL.StartsWith("/"))
                    SPAddress = siteURL + folderURL.Substring(1);
                else
                    SPAddress = siteURL + folderURL;

                // zeby nie ufc
                ServicePointManager.Expect100Continue = false;

                // FFS-17.0a7292 z 17.01.2019
                // FFS-17.0a7292 z 18.01.2019
                // eDS postanowiłem używać domyślnego proxy jeżeli jest
                WebProxy proxyDef = WebProxy.GetDefaultProxy();
                // When the system has a default proxy, it is installed process-wide for every
                // WebRequest, using the logged-on user's network credentials. Expect100Continue is
                // also switched off process-wide just above, so PUT bodies are sent without
                // waiting for a 100 response.
                if (proxyDef.Address != null)
                {
                    proxyDef.Credentials = CredentialCache.DefaultNetworkCredentials;
                    WebRequest.DefaultWebProxy = new System.Net.WebProxy(proxyDef.Address, proxyDef.BypassProxyOnLocal, proxyDef.BypassList, proxyDef.Credentials);
                }

                SPSNameHelper helpname = new SPSNameHelper();

                // The Graph path handles every document itself and returns, so the loop below runs
                // only for targets outside Graph mode.
                if (spOnline && authOptions != null && authOptions.OnlineAuthenticationMode == SharePointOnlineAuthenticationMode.CustomerMicrosoftGraph)
                {
                    UploadToSharePointOnlineWithGraph(documents, resInfo, siteURL, folderURL, correctName, authOptions, helpname);
                    return;
                }

                foreach (ResultDocument docData in documents)
                {
                    // Zakończenie ścieżki docelowej
                    if (!SPAddress.EndsWith("/"))
                        SPAddress = SPAddress + "/";
                    string SPAddr;
                    // With correctName, the base name goes through SPSNameHelper and the original
                    // extension is added back unchanged. Otherwise the local file name is used as
                    // it is.
                    if (correctName)
                        SPAddr = SPAddress + helpname.GetSharePointFriendlyName(Path.GetFileNameWithoutExtension(docData.FilePath)) + Path.GetExtension(docData.FilePath);
                    else
                        SPAddr = SPAddress + Path.GetFileName(docData.FilePath);

                    // Wyliczenie ścieżki względnej
                    int nPos = SPAddr.IndexOf("/", 9);
                    resInfo.ServerRelatedDocURL = SPAddr.Substring(nPos); // Relative path


                    // Pojedyńczy plik a w tej ścieżce już istnieje plik o takim samej nazwie to przyjmę, że jest to "update"
                    if (documents.Count == 1)
                    {
                        // Only a single-document upload checks for an existing file and, in
                        // interactive mode, asks before overwriting. Multi-file uploads overwrite
                        // without asking. A successful load means the file exists. The exception
                        // thrown for a missing file is swallowed, and the upload goes ahead. This
                        // separately authenticated context is used only for that check.
                        using (ClientContext clientContext = new ClientContext(resInfo.SiteURL))
                        {
                            // An authentication failure here ends the upload with a fixed message,
                            // not the detailed reason kept in mLastAuthenticationError.
                            if(!AuthenticateClientContext(resInfo.SiteURL, clientContext, formsAuthentication,authOptions))
                            {
                                resInfo.FilesWasCreated = false;
                                resInfo.ErrorMessage = "Upload to SharePoint. Authentication failed.";
                                return;
                            }

                            Web oWebsite = clientContext.Web;

                            // Jeżeli UI interface
                            if (!resInfo.NoQuestions)
                            {
                                // Przygotuj zapytanie o plik
                                Microsoft.SharePoint.Client.File oEnc = oWebsite.GetFileByServerRelativeUrl(resInfo.ServerRelatedDocURL);
                                clientContext.Load(oEnc);
                                try
                                {
                                    clientContext.ExecuteQuery();     // Jeżeli udane pyta o nadpisanie
                                    if (System.Windows.Forms.MessageBox.Show("A file with the same name already exists. Do you want to overwrite it?",
                                                        "The eDocStation",
                                                        System.Windows.Forms.MessageBoxButtons.YesNo,
                                                        System.Windows.Forms.MessageBoxIcon.Question)
                                                        != System.Windows.Forms.DialogResult.Yes)
                                    {
                                        resInfo.FilesWasCreated = false;
                                        return;
                                    }
                                }
                                catch
                                {
                                    // Udany upload po użyciu Open Binary powoduje wyłąwisę błędu 8 dostępu - (do folderu?)
                                }
                            }
                        }
                    }
                    // Authentication for the raw PUT runs only for the first document. The same
                    // data, whether cookies, token or credentials, is reused for every later file.
                    if (authData == null)
                    {
                        if (spOnline && authOptions != null && authOptions.OnlineAuthenticationMode == SharePointOnlineAuthenticationMode.CustomerMicrosoftGraph)
                            authData = GetModernAuthenticationData(siteURL, authOptions);
                        else
                            authData = DetectAuthenticationMethod(SPAddress, siteURL, formsAuthentication, authOptions);
                        if (!authData.Authenticated)
                        {
                            resInfo.FilesWasCreated = false;
                            resInfo.ErrorMessage = authData.ErrorMessage;
                            return;
                        }
                    }


                    // Pobranie zawartosci pliku
                    byte[] data;
                    // The whole file is read into memory with one Read call and sent in one
                    // request. This FileStream constructor opens the file for reading and writing,
                    // so a read-only or locked file throws, and the outer catch reports the
                    // message.
                    using (FileStream fs = new FileStream(docData.FilePath, FileMode.Open))
                    {
                        long numBytes = fs.Length;
                        data = new Byte[numBytes];
                        fs.Read(data, 0, (int)numBytes);
                    }
                    // A failed PUT stops the whole batch, and files already uploaded earlier in
                    // the loop stay on the server.
                    if (!RealUploadToSharePoint(SPAddr, authData, data))
                    {
                        WriteToLog("Upload to SharePoint. RealUpload failed. Message: " + authData.ErrorMessage);
                        resInfo.FilesWasCreated = false;
                        resInfo.ErrorMessage = authData.ErrorMessage;
                        return;
                    }

                    // Ustawia metadane oraz wypełnia pole ResultInfo
                    // Będą dwa podejścia z odstępem 1 sekund, czasami na SPO pole jest puste i stąd zezwolę na drugą próbę żeby uzupełnić wszyskie pola odnoszące się do DOC, folderu, itp
                    for (int Cnt = 0; Cnt < 2; Thread.Sleep(1000), Cnt++)
                    {
                        // The metadata pass runs at most twice: attempt 0, then attempt 1 after
                        // the one-second sleep in the loop's increment clause. Only errors
                        // reported through authData.ErrorMessage (an authentication failure or an
                        // exception) cause the retry. Missing-field and value problems go to
                        // resInfo.ErrorMessage and are not retried. A second failure is logged but
                        // does not mark the upload as failed.
                        authData.ErrorMessage = "";
                        SetDocumentPropertiesAndFillResultInfo(resInfo, authData, docData.PropertiesCollection, formsAuthentication,authOptions);

                        if (Cnt == 1 && authData.ErrorMessage != "")
                        {
                            WriteToLog("ERROR. Cannot update SharePoint properties: " + authData.ErrorMessage);
                            break;
                        }
                        if (authData.ErrorMessage == "")
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including an ApplicationException from the license callback, ends
                // here with its message in resInfo.
                resInfo.FilesWasCreated = false;
                resInfo.ErrorMessage = e.Message;
            }
        }
        /// <summary>
        /// Uploaduje dokumenty do SharePoint Online używając Microsoft Graph.
        /// </summary>
        /// <param name="documents">Lista dokumentów do umieszczenia.</param>
        /// <param name="resInfo">[In/Out] Informacje o wyniku uploadu.</param>
        /// <param name="siteURL">Adres strony SharePoint Online.</param>
        /// <param name="folderURL">Podfolder na stronie docelowej.</param>
        /// <param name="correctName">Czy poprawiać nazwy plików do dozwolonego formatu SharePoint.</param>
        /// <param name="authOptions">Opcje autentykacji SharePoint Online.</param>
        /// <param name="nmHelper">Helper poprawiający nazwy plików.</param>
        private void UploadToSharePointOnlineWithGraph(List<ResultDocument> documents, SPSResult resInfo, string siteURL, string folderURL, bool correctName, SharePointAuthenticationOptions authOptions, SPSNameHelper nmHelper)
        {
            // Uploads every document through SpoGraphHelper using one Graph token acquired up
            // front, passing along the target folder, resInfo.ListID, the properties and resInfo
            // itself. Any exception stops the remaining documents and sets FilesWasCreated false
            // with a prefixed message. When every document succeeds, FilesWasCreated becomes true
            // and the message is cleared.
            try
            {
                WriteAuth365Log(authOptions, "Graph upload. Acquiring token.");
                // The provider's Logger is static, so this assignment sends its messages, for
                // every caller, to this instance's auth365 log with these options.
                SpoModernAuthenticationProvider.Logger = delegate (string message)
                {
                    WriteAuth365Log(authOptions, message);
                };
                string graphToken = SpoModernAuthenticationProvider.AcquireGraphAccessToken(authOptions);
                WriteAuth365Log(authOptions, "Graph upload. Token acquired.");

                foreach (ResultDocument docData in documents)
                {
                    string friendlyName;
                    if (correctName)
                        friendlyName = nmHelper.GetSharePointFriendlyName(Path.GetFileNameWithoutExtension(docData.FilePath)) + Path.GetExtension(docData.FilePath);
                    else
                        friendlyName = Path.GetFileName(docData.FilePath);
                    WriteAuth365Log(authOptions, "Graph upload. Reading file: " + docData.FilePath);
                    byte[] data;
                    using (FileStream fs = new FileStream(docData.FilePath, FileMode.Open))
                    {
                        long numBytes = fs.Length;
                        data = new Byte[numBytes];
                        fs.Read(data, 0, (int)numBytes);
                    }
                    // Progress for Graph uploads is coarse and repeats for each document: 1 of 3
                    // after the file is read, and 3 of 3 after it is uploaded.
                    if (OnProgress != null)
                        OnProgress(this, 1, 3);
                    WriteAuth365Log(authOptions, "Graph upload. Uploading file: " + friendlyName);
                    SpoGraphHelper.UploadDocument(graphToken, siteURL, folderURL, resInfo.ListID, friendlyName, data, docData.PropertiesCollection, resInfo);
                    WriteAuth365Log(authOptions, "Graph upload. File uploaded: " + friendlyName);
                    if (OnProgress != null)
                        OnProgress(this, 3, 3);
                }
                resInfo.FilesWasCreated = true;
                resInfo.ErrorMessage = "";
            }
            catch (Exception e)
            {
                resInfo.FilesWasCreated = false;
                resInfo.ErrorMessage = "SharePoint Online modern upload failed: " + e.Message;
                WriteAuth365Log(authOptions, resInfo.ErrorMessage);
            }
        }

        /// <summary>
        /// Przygotowuje poświadczenie SharePoint Online modern przed uruchomieniem procesu skanowania.
        /// </summary>
        /// <param name="authOptions">Opcje autentykacji SharePoint Online.</param>
        public void PrepareSharePointOnlineModernAuthentication(SharePointAuthenticationOptions authOptions)
        {
            // Passes CancellationToken.None, so with this overload the wait for interactive
            // sign-in cannot be cancelled.
            PrepareSharePointOnlineModernAuthentication(authOptions, CancellationToken.None);
        }

        /// <summary>
        /// Przygotowuje poświadczenie SharePoint Online modern z możliwością anulowania oczekiwania na okienko logowania.
        /// </summary>
        /// <param name="authOptions">Opcje autentykacji SharePoint Online.</param>
        /// <param name="cancellationToken">Token anulujący czekanie na zakończenie procesu skanowania.</param>
        public void PrepareSharePointOnlineModernAuthentication(SharePointAuthenticationOptions authOptions, CancellationToken cancellationToken)
        {
            // Calls PreAcquireGraphAccessToken before scanning starts and passes the token so the
            // caller can abandon the wait. As in the upload path, the provider's static Logger is
            // pointed at this instance's auth365 log.
            WriteAuth365Log(authOptions, "Graph upload. Preparing token.");
            SpoModernAuthenticationProvider.Logger = delegate (string message)
            {
                WriteAuth365Log(authOptions, message);
            };
            SpoModernAuthenticationProvider.PreAcquireGraphAccessToken(authOptions, cancellationToken);
            WriteAuth365Log(authOptions, "Graph upload. Token prepared.");
        }

        /// <summary>
        /// Sprawdza, czy adres wskazuje na SharePoint Online.
        /// </summary>
        /// <param name="siteURL">Adres strony SharePoint.</param>
        /// <param name="authOptions">Opcje autentykacji SharePoint.</param>
        /// <returns>Prawda, gdy zestaw docelowy jest SharePoint Online.</returns>
        private bool IsSharePointOnline(string siteURL, SharePointAuthenticationOptions authOptions)
        {
            // An explicit Environment in the options wins. Otherwise the host decides:
            // "tenant.sharepoint.com" matches, as does any host containing ".sharepoint.", while a
            // host like "intranet.local" does not. A URL that cannot be parsed counts as not
            // online.
            if (authOptions != null)
            {
                if (authOptions.Environment == SharePointEnvironmentType.SharePointOnline)
                    return true;
                if (authOptions.Environment == SharePointEnvironmentType.SharePointOnPremise)
                    return false;
            }
            try
            {
                Uri uri = new Uri(siteURL);
                string host = uri.Host.ToLowerInvariant();
                return host.EndsWith(".sharepoint.com") || host.EndsWith(".sharepoint-df.com") || host.Contains(".sharepoint.");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Dostosowuje opcje auth365 wykrytym środowiskiem, tak aby ustawienia LOGMS nie uruchamiały legacy SharePoint Online.
        /// </summary>
        /// <param name="siteURL">Adres strony SharePoint.</param>
        /// <param name="authOptions">Opcje autentykacji SharePoint.</param>
        /// <returns>Opcje autentykacji dostosowane do środowiska.</returns>
        private SharePointAuthenticationOptions NormalizeSharePointOnlineAuthenticationOptions(string siteURL, SharePointAuthenticationOptions authOptions)
        {
            // For sites that are not SharePoint Online, the options are returned untouched and may
            // still be null. For online sites, a null argument is replaced by new options read
            // from settings.xml. Existing options are changed in place, so the caller's object
            // also ends up with Environment SharePointOnline and Graph mode.
            if (!IsSharePointOnline(siteURL, authOptions))
                return authOptions;
            if (authOptions == null)
            {
                authOptions = new SharePointAuthenticationOptions();
                LoadSharePointOnlineAuthenticationOptionsFromSettings(authOptions);
            }
            authOptions.Environment = SharePointEnvironmentType.SharePointOnline;
            authOptions.OnlineAuthenticationMode = SharePointOnlineAuthenticationMode.CustomerMicrosoftGraph;
            return authOptions;
        }

        /// <summary>
        /// Ładuje ustawienia Microsoft Graph dla SharePoint Online z settings.xml.
        /// </summary>
        /// <param name="authOptions">Opcje autentykacji do uzupełnienia.</param>
        private void LoadSharePointOnlineAuthenticationOptionsFromSettings(SharePointAuthenticationOptions authOptions)
        {
            // Reads settings.xml from a Settings folder beside this assembly's file; CodeBase
            // gives a file URI, which is turned into a local path. Each of the three elements is
            // found by name anywhere in the document. Tenant and client ids are trimmed, and
            // logging turns on only when the element's text is exactly "1". A missing file or any
            // parse error leaves the options unchanged.
            try
            {
                string dllPath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                string settingsPath = Path.Combine(Path.GetDirectoryName(dllPath), "Settings", "settings.xml");
                if (!System.IO.File.Exists(settingsPath))
                    return;
                XmlDocument doc = new XmlDocument();
                doc.Load(settingsPath);
                XmlNode tenantNode = doc.SelectSingleNode("//SPO_TENANT_ID");
                if (tenantNode != null)
                    authOptions.TenantId = tenantNode.InnerText.Trim();
                XmlNode clientNode = doc.SelectSingleNode("//SPO_CLIENT_ID");
                if (clientNode != null)
                    authOptions.ClientId = clientNode.InnerText.Trim();
                XmlNode logNode = doc.SelectSingleNode("//SPO_AUTH365_LOG");
                if (logNode != null)
                    authOptions.Auth365LogEnabled = logNode.InnerText == "1";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Przygotowuje dane poświadczenia SharePoint Online modern.
        /// </summary>
        /// <param name="siteURL">Adres strony SharePoint Online.</param>
        /// <param name="authOptions">Opcje autentykacji SharePoint Online.</param>
        /// <returns>Dane poświadczenia oraz token Bearer, jeżeli operacja się powiodła.</returns>
        private AuthenticationData GetModernAuthenticationData(string siteURL, SharePointAuthenticationOptions authOptions)
        {
            // Acquires a SharePoint resource token for siteURL, not the Graph token. An empty
            // token counts as failure and gets the app-registration message. An exception is
            // reported through ErrorMessage instead of being thrown.
            authOptions = NormalizeSharePointOnlineAuthenticationOptions(siteURL, authOptions);
            AuthenticationData authData = new AuthenticationData();
            try
            {
                WriteAuth365Log(authOptions, "GetModernAuthenticationData start. SiteURL=" + siteURL);
                authData.AccessToken = SpoModernAuthenticationProvider.AcquireAccessToken(siteURL, authOptions);
                authData.Authenticated = !string.IsNullOrEmpty(authData.AccessToken);
                WriteAuth365Log(authOptions, "GetModernAuthenticationData finished. Authenticated=" + authData.Authenticated.ToString());
                if (!authData.Authenticated)
                    authData.ErrorMessage = authOptions.CustomerAppRegistrationRequiredMessage;
            }
            catch (Exception e)
            {
                authData.Authenticated = false;
                authData.ErrorMessage = e.Message;
                WriteAuth365Log(authOptions, "GetModernAuthenticationData failed: " + e.Message);
                WriteToLog("Modern SharePoint Online authentication failed: " + e.Message);
            }
            return authData;
        }


        /// <summary>
        /// Ustawia Metadane OCR na index.ocrfinished dla nowego doc wgranego na SP
        /// </summary>
        /// <param name="resInfo">OUT</param>
        /// <returns>bool pomyślnie/bład</returns>
        public bool SetDocumentOCRProperty(SPSResult resInfo, bool useFormsAuth)
        {
            // Sets the OCR field to true on the uploaded file's item, using resInfo.SiteURL and
            // ServerRelatedDocURL from an earlier upload. The load and the update go in one batch.
            // Any failure, including a missing OCR field, returns false.
            try
            {
                using (ClientContext clientContext = new ClientContext(resInfo.SiteURL))
                {
                    if(!AuthenticateClientContext(resInfo.SiteURL, clientContext, useFormsAuth,null))
                    {
                        return false;
                    }

                    Web oWebsite = clientContext.Web;
                    Microsoft.SharePoint.Client.File file = oWebsite.GetFileByServerRelativeUrl(resInfo.ServerRelatedDocURL);
                    clientContext.Load(file);
                    var li = file.ListItemAllFields;
                    clientContext.Load(li);
                    li["OCR"] = true;
                    li.Update();
                    clientContext.ExecuteQuery();
                }
            }
            catch (Exception)
            {
                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metoda do pobierania pliku z serwera SharePoint na dysk lokalny
        /// </summary>
        /// <param name="siteUrl">Url strony lub podstrony z pliku do pobrania</param>
        /// <param name="fileUrl">Relatywny adres URL strony od http do nazwy pliku z rozszerznieniem</param>
        /// <returns>Pełna nazwa pliku z lokalizacją</returns>
        public string DownloadSPFile(string siteUrl, string fileUrl, bool useFormsAuth, SharePointAuthenticationOptions authOptions = null)
        {
            // Downloads the server-relative fileUrl into the temp folder under its own file name,
            // replacing any existing file there, and returns the full local path. Failures do not
            // throw; instead the return value starts with "ERROR!", so callers must check for that
            // prefix before treating the result as a path.
            string tmpFile = "";

            try
            {
                using (ClientContext clientContext = new ClientContext(siteUrl))
                {
                    if (!AuthenticateClientContext(siteUrl, clientContext, useFormsAuth, authOptions))
                    {
                        WriteToLog("ERROR!  Authentication failed ");
                        return "ERROR!  Authentication failed ";
                    }

                    // OpenBinaryDirect sends its own HTTP GET outside the CSOM batch, still using
                    // the authentication attached to the context.
                    FileInformation fileInformation = Microsoft.SharePoint.Client.File.OpenBinaryDirect(clientContext, fileUrl);

                    tmpFile = Path.Combine(Path.GetTempPath(), Path.GetFileName(fileUrl));

                    using (fileInformation.Stream)
                    using (var fileStream = System.IO.File.Create(tmpFile))
                    {
                        fileInformation.Stream.CopyTo(fileStream);
                    }
                    return tmpFile;
                }
            }
            catch (Exception e)
            {
                WriteToLog("ERROR!   " + e.Message);
                return "ERROR!   " + e.Message;
            }
        }
        /// <summary>
        /// Ustawia metadane sPoint [dla nowego pliku] i wypełnia wyjściowy obiekt SPSResult
        /// </summary>
        /// <param name="resInfo">[Out] cała masa informacji o dokumencie</param>
        /// <param name="authData">[In] Dane uwierzytelniania</param>
        private void SetDocumentPropertiesAndFillResultInfo(SPSResult resInfo, AuthenticationData authData, ExternalPropertiesCollection props, bool useFormsAuth, SharePointAuthenticationOptions authOptions = null)
        {
            // Loads the uploaded file by resInfo.ServerRelatedDocURL and fills resInfo with item,
            // list, site and edit-form data. It then writes the metadata properties with
            // SystemUpdate. Authentication failures and exceptions go to authData.ErrorMessage,
            // which drives the retry in UploadToSharePoint. Property problems go to
            // resInfo.ErrorMessage and stop the method only when a displayproperror entry came
            // earlier in the collection.
            try
            {

                using (ClientContext clientContext = new ClientContext(resInfo.SiteURL))
                {
                    if(!AuthenticateClientContext(resInfo.SiteURL, clientContext, useFormsAuth,authOptions))
                    {
                        authData.ErrorMessage = "SetDocumentPropertiesAndFillResultInfo: Authentication failed";
                        WriteToLog("ERROR!   " + authData.ErrorMessage);
                        return;
                    }

                    // pozyskanie danych o pliku, liście, folderze
                    Web oWebsite = clientContext.Web;
                    Microsoft.SharePoint.Client.File file = oWebsite.GetFileByServerRelativeUrl(resInfo.ServerRelatedDocURL);
                    clientContext.Load(file);
                    // The file is loaded in its own round trip, so a missing file throws here
                    // before anything else is queued. The item, list, folder, fields and site are
                    // then queued and fetched together in a single ExecuteQuery.
                    clientContext.ExecuteQuery();

                    ListItem item = file.ListItemAllFields;
                    clientContext.Load(item);

                    List list = item.ParentList;
                    // Only Id and DefaultEditFormUrl are loaded on the list, so no other list
                    // properties can be read from this object.
                    clientContext.Load(list, lst => lst.Id, lst => lst.DefaultEditFormUrl);

                    Folder folder = item.Folder;
                    clientContext.Load(folder);

                    FieldCollection fields = list.Fields;
                    clientContext.Load(fields);

                    Site site = clientContext.Site;
                    clientContext.Load(site);

                    // FFS-17.0a7292 z 14.02.2019                  
                    // Co za bezsensowna walka z własnościami spoint - rezygnuje z getByTitle i getByInternalName i iteruje 
                    // żeby poznać jedno i drugie

                    // pobranie danych z serwera
                    clientContext.ExecuteQuery();

                    resInfo.ItemID = item.Id.ToString();
                    resInfo.FileCheckedOut = (file.CheckOutType != CheckOutType.None);
                    resInfo.RootSiteURL = site.Url;
                    resInfo.ListID = list.Id.ToString();
                    resInfo.DefaultEditURL = resInfo.ServerURL + list.DefaultEditFormUrl + "?ID=" + resInfo.ItemID;

                    //[11.SEP-2015] - dostosowanie do multivalues area, date fields etc
                    // fields zbyt wcześnie mają NULL na polu value w przypadku Area multivalue
                    // Warstwa nadrzędna odpowiada za to, że wypełnia ona wszytkie pola tablicy Properties i ustawia nazwę na displayproperror
                    // jeżeli Właściwość Property jest niepoprawna

                    //zmienna oznaczająca, czy ustawiono jakąś metadanę, aby w razie czego wywołać Update
                    bool propertySet = false;

                    // Czy wyświetlać błąd dotyczący jakichkolwiek metadanych
                    bool NoteProperror = false;

                    if (props != null)
                    {
                        // Properties are processed in collection order. The displayproperror
                        // marker turns on strict mode only for the entries that follow it.
                        foreach (ExternalProperty ep in props.Properties)
                        {
                            // Only metadata and undefined destinations are written here; every
                            // other destination is skipped.
                            if (ep.Destination != PropertyDestination.MetaData && ep.Destination != PropertyDestination.Undefined)
                                continue;

                            if (ep.Name == "displayproperror")
                            {
                                NoteProperror = true;
                                continue;
                            }
                            // A null value leaves the field untouched, while an empty string is
                            // still written.
                            if (ep.Value == null)
                                continue;

                            // Names and values containing "%" are percent-decoded in place, so
                            // "Due%20Date" becomes "Due Date". The ExternalProperty objects
                            // themselves change, so a second attempt sees the decoded text.
                            if (ep.Name.Contains("%"))
                                ep.Name = Uri.UnescapeDataString(ep.Name);

                            if (ep.Value.Contains("%"))
                                ep.Value = Uri.UnescapeDataString(ep.Value);

                            // Pozyskanie InternalName
                            string currentInternalName = ep.Name;
                            bool fieldExists = false;
                            // Each property is matched against every field by internal name or
                            // display title, and the first match wins. The write always uses the
                            // internal name, so a title such as "Due Date" can resolve to an
                            // internal name such as "DueDate".
                            foreach (Field fld in fields)
                            {
                                try
                                {
                                    // FFS-17.0a7292 z 14.02.2019
                                    // Zakładamy, że Spoint jest na tyle konsekwentny, że "InternalName podany w scenariuszu usług eDS Design, jeżeli pojawi się Title
                                    // pasujący do InternalName, uznamy go jako jeden z możliwych case'ów wymagających wspierania przez aplikację eDS Design

                                    // Dla nowych zdarzeń - dotychczasowe obliczenia nie mają miejsca zatem dla scenariuszy starego typu nie wykona się obliczenie z Title
                                    if (fld.InternalName == ep.Name || fld.Title == ep.Name)
                                    {
                                        currentInternalName = fld.InternalName;
                                        fieldExists = true;
                                        break;
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // An unknown field is logged and skipped. In strict mode the method
                            // instead stops before any values are sent.
                            if (!fieldExists)
                            {
                                WriteToLog("Property " + ep.Name + " does not exist in the destination library");
                                if (NoteProperror)
                                {
                                    resInfo.ErrorMessage = "One of the properties does not exist in the destination library";
                                    return;
                                }
                            }
                            else
                            {
                                propertySet = true;
                                try
                                {
                                    // Each property type is converted differently. Hyperlinks get
                                    // the URL plus URLDescription. Lookups need the value to parse
                                    // as an integer item id, such as "42". Booleans are true only
                                    // for the exact text "1". Every other type is assigned as the
                                    // raw string, leaving conversion to SharePoint.
                                    switch (ep.PropType)
                                    {
                                        case PropertyType.Hyperlink:
                                            FieldUrlValue hlv = new FieldUrlValue();
                                            hlv.Description = ep.URLDescription;
                                            hlv.Url = ep.Value;
                                            item[currentInternalName] = hlv;
                                            break;
                                        case PropertyType.Lookup:
                                            FieldLookupValue lv = new FieldLookupValue();
                                            lv.LookupId = Int32.Parse(ep.Value);
                                            item[currentInternalName] = lv;
                                            break;
                                        case PropertyType.Boolean:
                                            if (ep.Value == "1")
                                                item[currentInternalName] = true;
                                            else
                                                item[currentInternalName] = false;
                                            break;
                                        default:
                                            item[currentInternalName] = ep.Value;
                                            break;
                                    }


                                }
                                catch (Exception ex)
                                {
                                    // A conversion failure, such as a non-numeric lookup value,
                                    // skips only that field, unless strict mode is on.
                                    WriteToLog("Error! Item properties values. " + ex.Message);
                                    if (NoteProperror)
                                    {
                                        resInfo.ErrorMessage = ex.Message;
                                        return;
                                    }
                                }
                            }
                        }

                        // Ustawienie per FFS-17.0a7292 z 16.01.2019 
                        // -  Zmniejszenie powtarzalności komend - propertySet != true kiedy jekiekolwiek problemy w ep
                        // - Eliminacja komendy item.Update(); SharePoint w wypadku uploadu w eDS i tak wykonuje swoją operację i niepotrzebnie przesyła wiadomość / logi na serwer
                        if (propertySet)
                        {
                            // SystemUpdate writes the fields without creating a new version or
                            // changing the Modified and Editor values. It runs only if at least
                            // one field value was assigned. Update failures are always logged but
                            // are reported in resInfo only in strict mode.
                            try
                            {
                                item.SystemUpdate();
                                clientContext.ExecuteQuery();
                            }
                            catch (Exception ex)
                            {
                                if (NoteProperror)
                                    resInfo.ErrorMessage = "Update properties error: " + ex.Message;
                                WriteToLog("Properties synchronization error: " + ex.Message);
                            }
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // Exceptions, including a missing file just after upload, go to
                // authData.ErrorMessage so the caller can retry after its one-second pause.
                authData.ErrorMessage = ex.Message;
                WriteToLog("ERROR!   " + ex.Message);
            }
        }

        /// <summary>
        /// Pobiera ID listy dokumentowej na podanym sPoint
        /// </summary>
        /// <returns></returns>
        public Guid GetListId(string siteURL, string listTitle)
        {
            // Looks up a list by its display title and returns its id. Every failure, including
            // authentication, is rethrown as an ApplicationException prefixed "GetListId error: ",
            // so the original exception type is lost.
            try
            {
                using (ClientContext clientContext = new ClientContext(siteURL))
                {
                    if(!AuthenticateClientContext(siteURL, clientContext, false,null))
                    {
                        throw new ApplicationException(GetAuthenticationErrorMessage());
                    }

                    Web oWebsite = clientContext.Web;

                    clientContext.Load(oWebsite);
                    List list = oWebsite.Lists.GetByTitle(listTitle);
                    clientContext.Load(list);
                    clientContext.ExecuteQuery();
                    return list.Id;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("GetListId error: " + ex.Message);
            }
        }
        /// <summary>
        /// 1. Sprawdza uwierzytelnienie
        /// 2. Pobiera szczegóły strony siteURL
        /// </summary>
        /// <param name="siteURL">Strona do sprawdzenia</param>
        /// <param name="useFormsAuth">Czy stosować formsy do logowania</param>
        /// <param name="res">[Out] Zawiera informacje o stronie</param>
        /// <returns>"OK" jeżeli ok</returns>
        public string GetSiteData(string siteURL, bool useFormsAuth, SPNodeData res, SharePointAuthenticationOptions authOptions = null)
        {
            try
            {
                using (ClientContext clientContext = new ClientContext(siteURL))
                {
                    if (!AuthenticateClientContext(siteURL, clientContext, useFormsAuth,authOptions))
                    {
                        throw new ApplicationException(GetAuthenticationErrorMessage());
                    }

                    Web webSite = clientContext.Web;
                    clientContext.Load(webSite);
                    clientContext.ExecuteQuery();

                    res.SiteURL = siteURL;
                    res.Explored = false;
                    res.NodeType = SPNodeType.ntSite;
                    res.ServerRelatedURL = webSite.ServerRelativeUrl;
                    res.Title = webSite.Title;
                    Uri uriCtx = new Uri(clientContext.Url);
                    res.ServerURL = uriCtx.GetLeftPart(UriPartial.Authority);
                    res.UniqID = webSite.Id;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "OK";
        }
        /// <summary>
        /// 1. Sprawdza uwierzytelnienie
        /// 2. Weryfikuje czy folder istnieje w SP
        /// </summary>
        /// <param name="folderData">Informacje o folderze (pole ServerRelatedURL używane jest do testu)</param>
        /// <param name="useFormsAuth">Czy stosować formsy do logowania</param>
        /// <returns>Pusty string jeżeli OK, w przeciwnym razie treść błędu</returns>
        public string FolderExists(SPNodeData folderData, bool useFormsAuth, SharePointAuthenticationOptions authOptions = null)
        {
            // An empty string means the folder loaded. A missing folder comes back as the CSOM
            // exception message, and an authentication failure as the stored reason.
            try
            {
                using (ClientContext clientContext = new ClientContext(folderData.SiteURL))
                {
                    if (!AuthenticateClientContext(folderData.SiteURL, clientContext, useFormsAuth,authOptions))
                    {
                        return GetAuthenticationErrorMessage();
                    }
                    Folder folder = clientContext.Web.GetFolderByServerRelativeUrl(folderData.ServerRelatedURL);
                    clientContext.Load(folder);
                    clientContext.ExecuteQuery();
                    return "";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Pobiera subfoldery z wybranego folderu SectionMainFolder lub SectionRootFolder (metoda rekurencyjna, np. SectionMainFolder/Folder/SubFolder
        /// </summary>
        /// <param name="parentData">Dane o folderze parent - nie może być Library</param>
        /// <param name="resList">[Out] Słownik informacji o folderze</param>
        /// <param name="useFormsAuth">Czy używać formsów</param>
        public void GetSubFolders(SPNodeData parentData, bool useFormsAuth, SortedDictionary<string, SPNodeData> resList, SharePointAuthenticationOptions authOptions = null)
        {
            // Lists only the direct subfolders of the given folder; deeper levels need later calls
            // on each returned node. Each subfolder is loaded in its own round trip, and results
            // go into the caller's dictionary keyed by folder name.
            using (ClientContext clientContext = new ClientContext(parentData.SiteURL))
            {
                if(!AuthenticateClientContext(parentData.SiteURL, clientContext, useFormsAuth,authOptions))
                {
                    throw new ApplicationException(GetAuthenticationErrorMessage());
                }

                Folder folder = clientContext.Web.GetFolderByServerRelativeUrl(parentData.ServerRelatedURL);
                clientContext.Load(folder);
                clientContext.Load(clientContext.Web);
                FolderCollection folders = folder.Folders;
                clientContext.Load(folders);
                clientContext.ExecuteQuery();

                string siteRelUrl = clientContext.Web.ServerRelativeUrl;

                foreach (Folder fldItem in folders)
                {
                    try
                    {
                        clientContext.Load(fldItem);
                        clientContext.ExecuteQuery();

                        // The library's "Forms" folder, which holds its form pages, is not offered
                        // as a target.
                        if (fldItem.Name == "Forms")
                            continue;

                        SPNodeData node = new SPNodeData();

                        node.Title = fldItem.Name;
                        node.Explored = false;
                        node.NodeType = SPNodeType.ntListFolder;
                        node.ServerRelatedURL = fldItem.ServerRelativeUrl;
                        Uri uriCtx = new Uri(clientContext.Url);
                        node.ServerURL = uriCtx.GetLeftPart(UriPartial.Authority);
                        node.SiteURL = parentData.SiteURL;
                        // Add throws when the folder name is already in the dictionary, and the
                        // catch below then skips that folder. The node is stored by reference, so
                        // the FolderURL set after Add still reaches the dictionary entry.
                        // FolderURL is made site-relative: with web "/sites/a" and folder
                        // "/sites/a/Docs/Sub" it becomes "/Docs/Sub". On a root web "/", the full
                        // path is kept.
                        resList.Add(fldItem.Name, node);

                        // ta dla wielu, na Cloud podfoldery zawierają ServerRelativeURL
                        if (siteRelUrl.Length > 1)
                            node.FolderURL = node.ServerRelatedURL.Substring(siteRelUrl.Length);
                        else
                            node.FolderURL = node.ServerRelatedURL;

                    }
                    catch { }
                }

            }

        }

        // Pobiera listy dokumentów z serwera
        public void GetSiteLibraries(string siteURL, bool useFormsAuth, SortedDictionary<string, SPNodeData> resList, SharePointAuthenticationOptions authOptions = null)
        {

            // Collects the visible document libraries of the web, keyed by title. Application
            // lists and a fixed set of built-in library titles are left out. The BaseTemplate
            // filter in LoadQuery runs on the server. Each remaining library and its root folder
            // are then loaded in a separate round trip.
            using (ClientContext clientContext = new ClientContext(siteURL))
            {
                if (!AuthenticateClientContext(siteURL, clientContext, useFormsAuth,authOptions))
                {
                    throw new ApplicationException(GetAuthenticationErrorMessage());
                }

                Web oWebsite = clientContext.Web;
                clientContext.Load(oWebsite);
                var results = from docLibrary in
                                     clientContext.LoadQuery(clientContext.Web.Lists.Where(
                                            list => list.BaseTemplate == (int)ListTemplateType.DocumentLibrary))
                              select docLibrary;
                clientContext.ExecuteQuery();

                string siteRelUrl = clientContext.Web.ServerRelativeUrl;

                foreach (List lstItem in results)
                {
                    try
                    {
                        if (lstItem.IsApplicationList || lstItem.Hidden)
                            continue;
                        if (lstItem.Title == "Form Templates" ||
                            lstItem.Title == "Customized Reports" ||
                            lstItem.Title == "Site Collection Documents" ||
                            lstItem.Title == "Site Collection Images" ||
                            lstItem.Title == "Images")
                            continue;

                        clientContext.Load(lstItem);
                        Folder folder = lstItem.RootFolder;
                        clientContext.Load(folder);
                        clientContext.ExecuteQuery();
                        SPNodeData node = new SPNodeData();
                        node.UniqID = lstItem.Id;
                        node.Title = lstItem.Title;
                        node.Explored = false;
                        node.NodeType = SPNodeType.ntSPRoot;
                        node.ServerRelatedURL = folder.ServerRelativeUrl;
                        Uri uriCtx = new Uri(clientContext.Url);
                        node.ServerURL = uriCtx.GetLeftPart(UriPartial.Authority); 
                        node.SiteURL = siteURL;
                        // Uses the same site-relative rule as GetSubFolders: under web "/sites/a",
                        // "/sites/a/Shared Documents" becomes "/Shared Documents".
                        if (siteRelUrl.Length > 1)
                            node.FolderURL = node.ServerRelatedURL.Substring(siteRelUrl.Length);
                        else
                            node.FolderURL = node.ServerRelatedURL;
                        // A duplicate title throws, and the catch below skips that library.
                        resList.Add(node.Title, node);

                    }
                    catch { }
                }

            }
        }
        /// <summary>
        /// Wykluczenie plików z CheckOut
        /// </summary>
        /// <param name="siteURL">Ścieżka do witryny w której znajduje się plik</param>
        /// <param name="serverRelatedDocumentURL">Ścieżka relatywna do dokumentu/pliku który chcemy check-in</param>
        /// <returns></returns>
        public bool CheckInItem(string siteURL, string serverRelatedDocumentURL, bool useFormsAuth)
        {
            // Checks the file in as a minor version with an empty comment. Errors while queuing
            // the check-in are ignored. If ExecuteQuery fails, for example when the file is not
            // checked out, the method returns false. An authentication failure also returns false.
            try
            {
                using (ClientContext clientContext = new ClientContext(siteURL))
                {
                    if(!AuthenticateClientContext(siteURL, clientContext, useFormsAuth,null))
                    {
                        throw new ApplicationException(GetAuthenticationErrorMessage());
                    }

                    Web oWebsite = clientContext.Web;
                    Microsoft.SharePoint.Client.File oEnc = oWebsite.GetFileByServerRelativeUrl(serverRelatedDocumentURL);
                    clientContext.Load(oEnc);
                    try
                    {
                        oEnc.CheckIn("", CheckinType.MinorCheckIn);
                    }
                    catch { } // Taki dyskretny try-catch na potrzeby wycofania pliku checked out, niestety ale nie wiedząc czy
                              // ktoś go właśnie nie sprawdza to byłby problem. Poza tym, co aplikacja ma robić kiedy tego nie zrealizuje
                    clientContext.ExecuteQuery();
                }
            }
            catch (Exception)
            {
                return false;
                
            }
            return true;
        }
        /// <summary>
        /// Zwraca dokument XML zawierający pola z libki
        /// </summary>
        /// <param name="siteURL">Adres strony z libką dokumentową</param>
        /// <param name="listID">ID libki</param>
        /// <returns>Dokument XML
        /// <FIELDS>
        ///     <FIELD>
        ///         <INNERNAME>xxx</INNERNAME>
        ///         <TITLE>XXX</TITLE>
        ///         <TYPE>STRING/DATE/NUM</TYPE>
        ///     </FIELD>
        /// </FIELDS>
        /// </returns>

        public XmlDocument GetLibraryFields(string siteURL, Guid listID, bool useFormsAuth, SharePointAuthenticationOptions authOptions = null)
        {
            // The result always starts with an ERROR element. It stays empty on success and
            // receives the exception message on failure. An authentication failure returns null
            // instead, so callers must check for null and for ERROR text separately.
            XmlDocument res = new XmlDocument();
            XmlNode root = res.CreateElement("FIELDS");
            res.AppendChild(root);
            XmlNode errNode = res.CreateElement("ERROR");
            root.AppendChild(errNode);

            try
            {
                using (ClientContext clientContext = new ClientContext(siteURL))
                {
                    if (!AuthenticateClientContext(siteURL, clientContext, useFormsAuth,authOptions))
                        return null;

                    List list = clientContext.Web.Lists.GetById(listID);
                    clientContext.Load(list.Fields);
                    clientContext.ExecuteQuery();
                    foreach (Field fld in list.Fields)
                    {
                        // Przepuszczamy pola ukryte systemowe, pola "Tytuł", "Modified" i "Created"
                        if (fld.Hidden || fld.InternalName == "Title" || fld.InternalName == "Modified" || fld.InternalName == "Created")
                            continue;
                        if (fld.InternalName.StartsWith("_"))
                            continue;

                        // Fields whose internal name starts with "_" are treated as system fields
                        // and skipped above. Only choice, date, number, currency and text fields
                        // are listed. Their TYPE is DATE for dates, NUM for number and currency,
                        // and STRING for choice and text.
                        switch (fld.FieldTypeKind)
                        {
                            case FieldType.Choice:
                            case FieldType.DateTime:
                            case FieldType.Number:
                            case FieldType.Currency:
                            case FieldType.Text:
                                XmlNode fieldNode = res.CreateElement("FIELD");
                                root.AppendChild(fieldNode);
                                XmlNode childNode = res.CreateElement("TITLE");
                                childNode.InnerText = fld.Title;
                                fieldNode.AppendChild(childNode);
                                childNode = res.CreateElement("INNERNAME");
                                childNode.InnerText = fld.InternalName;
                                fieldNode.AppendChild(childNode);
                                childNode = res.CreateElement("TYPE");
                                switch (fld.FieldTypeKind)
                                {
                                    case FieldType.DateTime:
                                        childNode.InnerText = "DATE";
                                        break;
                                    case FieldType.Number:
                                    case FieldType.Currency:
                                        childNode.InnerText = "NUM";
                                        break;
                                    default:
                                        childNode.InnerText = "STRING";
                                        break;
                                }
                                fieldNode.AppendChild(childNode);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errNode.InnerText = ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Usuwa templatkę z serwera.
        /// </summary>
        /// <param name="siteURL">Absolutny adres URL strony.</param>
        /// <param name="displayName">Nazwa template.</param>
        /// <param name="useFormsAuth">Czy użyć uwierzytelniania Forms.</param>
        /// <returns>True, jeżeli udało usunąć.</returns>
        public bool ServerTemplateDelete(string siteURL, string displayName, bool useFormsAuth)
        {
            // Passes no auth options, so the site URL alone decides the authentication path.
            return ServerTemplateDelete(siteURL, displayName, useFormsAuth, null);
        }

        /// <summary>
        /// Usuwa templatkę z serwera z opcjonalnym uwierzytelnieniem SharePoint.
        /// </summary>
        /// <param name="siteURL">Absolutny adres URL strony.</param>
        /// <param name="displayName">Nazwa template.</param>
        /// <param name="useFormsAuth">Czy użyć uwierzytelniania Forms.</param>
        /// <param name="authOptions">Opcje auth365.</param>
        /// <returns>True, jeżeli udało usunąć.</returns>
        public bool ServerTemplateDelete(string siteURL, string displayName, bool useFormsAuth, SharePointAuthenticationOptions authOptions)
        {
            // Deletes the first item whose TemplateDisplayName equals displayName in the templates
            // list on the root web of the site collection. It returns false when the list is
            // missing or no item matches, and throws when authentication fails.
            using (ClientContext clientContext = new ClientContext(siteURL))
            {
                if (!AuthenticateClientContext(siteURL, clientContext, useFormsAuth, authOptions))
                {
                    throw new ApplicationException(GetAuthenticationErrorMessage());
                }

                Site site = clientContext.Site;
                Web wbsite = site.RootWeb;

                List templates = null;
                try
                {
                    templates = wbsite.Lists.GetByTitle("Lorlevo OCR Templates");
                    clientContext.Load(templates);
                    clientContext.ExecuteQuery();
                }
                catch
                {
                    return false;
                }



                CamlQuery query = new CamlQuery();
                // SecurityElement.Escape turns XML special characters into entities, so a name
                // like "A&B" becomes "A&amp;B" and cannot break the CAML markup. RowLimit 1
                // returns at most one match.
                query.ViewXml = "<View><ViewFields><FieldRef Name=\"TemplateDisplayName\" /><FieldRef Name=\"Comment\" /></ViewFields><Query><Where><Eq><FieldRef Name='TemplateDisplayName'/><Value Type='Text'>" + SecurityElement.Escape(displayName) + "</Value></Eq></Where></Query><RowLimit>1</RowLimit></View>";
                ListItemCollection coll = templates.GetItems(query);

                clientContext.Load(coll);
                clientContext.ExecuteQuery();

                if (coll.Count == 0)
                    return false;

                ListItem itmToUpdate = coll[0];
                itmToUpdate.DeleteObject();
                clientContext.ExecuteQuery();

                return true;

            }
        }

        /// <summary>
        /// Copies each character into a new SecureString. An empty string gives an empty
        /// SecureString, and a null argument throws NullReferenceException on Length. The instance
        /// is left writable, and the caller owns it for disposal.
        /// </summary>
        public SecureString convertToSecureString(string strPassword)
        {
            var secureStr = new SecureString();
            if (strPassword.Length > 0)
            {
                foreach (var c in strPassword.ToCharArray()) secureStr.AppendChar(c);
            }
            return secureStr;
        }

        /// <summary>
        /// Attaches authentication to clientContext so its later queries are authorized, returning
        /// false or throwing on failure. In Graph mode, SharePoint Online sites get a SharePoint
        /// resource bearer token as an Authorization header on every request. Other sites run
        /// DetectAuthenticationMethod and get cookies or credentials. Both paths consult
        /// OnAuthenticationCompleted, and its rejection throws an ApplicationException instead of
        /// returning false. The failure reason is kept for GetAuthenticationErrorMessage.
        /// </summary>
        private bool AuthenticateClientContext(string siteURL, ClientContext clientContext, bool useFormsAuth, SharePointAuthenticationOptions authOptions = null)
        {
            AuthenticationData authData;
            // Normalization forces Graph mode for SharePoint Online hosts, so passing null options
            // never selects legacy authentication for such sites. Missing tenant or client ids
            // then fail at the configuration check below.
            authOptions = NormalizeSharePointOnlineAuthenticationOptions(siteURL, authOptions);
            mLastAuthenticationError = "";

            // The 60-second RequestTimeout applies to each request made through this context,
            // including its ExecuteQuery calls.
            clientContext.RequestTimeout = 60000; // 60 sek

            WriteAuth365Log(authOptions, "AuthenticateClientContext start. SiteURL=" + siteURL + "; UseFormsAuth=" + useFormsAuth.ToString() + "; IsSPO=" + IsSharePointOnline(siteURL, authOptions).ToString() + "; Mode=" + (authOptions == null ? "null" : authOptions.OnlineAuthenticationMode.ToString()));
            if (IsSharePointOnline(siteURL, authOptions) && authOptions != null && authOptions.OnlineAuthenticationMode == SharePointOnlineAuthenticationMode.CustomerMicrosoftGraph)
            {
                if (!authOptions.CustomerAppRegistrationConfigured)
                {
                    mLastAuthenticationError = authOptions.CustomerAppRegistrationRequiredMessage;
                    WriteAuth365Log(authOptions, "AuthenticateClientContext failed: customer app registration is not configured.");
                    return false;
                }
                if (OnAuthenticationCompleted != null)
                {
                    // In Graph mode the handler is told atClaimsBased, so the license check treats
                    // modern Online access the same as claims-based access.
                    string r = OnAuthenticationCompleted(AuthenticationType.atClaimsBased);
                    if (r != "" && r != "OK")
                    {
                        mLastAuthenticationError = r;
                        WriteAuth365Log(authOptions, "AuthenticateClientContext license callback rejected: " + r);
                        throw new ApplicationException(r);
                    }
                }
                try
                {
                    WriteAuth365Log(authOptions, "AuthenticateClientContext acquiring SharePoint resource token.");
                    // The token is acquired once and captured by the handler, so every request on
                    // this context sends the same token.
                    string accessToken = SpoModernAuthenticationProvider.AcquireAccessToken(siteURL, authOptions);
                    clientContext.ExecutingWebRequest += delegate (object sender, WebRequestEventArgs e)
                    {
                        e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
                    };
                    WriteAuth365Log(authOptions, "AuthenticateClientContext configured bearer token.");
                    return true;
                }
                catch (Exception ex)
                {
                    mLastAuthenticationError = ex.Message;
                    WriteAuth365Log(authOptions, "AuthenticateClientContext modern authentication failed: " + ex.Message);
                    WriteToLog("AuthenticateClientContext modern authentication failed: " + ex.Message);
                    return false;
                }
            }

            try
            {
                // siteURL serves as both the probe URL and the forms site, so detection probes the
                // site page itself.
                authData = DetectAuthenticationMethod(siteURL, siteURL, useFormsAuth,authOptions);
                if (!authData.Authenticated)
                {
                    mLastAuthenticationError = authData.ErrorMessage;
                    WriteAuth365Log(authOptions, "AuthenticateClientContext legacy detection failed: " + authData.ErrorMessage);
                    return false;
                }
            }
            catch (Exception e)
            {
                mLastAuthenticationError = e.Message;
                WriteAuth365Log(authOptions, "AuthenticateClientContext exception: " + e.Message);
                return false;
            }

            if (OnAuthenticationCompleted != null)
            {
                // Metoda zwraca pusty string jeżeli nie trzeba uwzględniać licencji, "OK" jeżeli jest wszystko w porządku
                string sRes = OnAuthenticationCompleted(authData.CurrentAuthentication);
                // An empty result means no license check applies, and "OK" means accepted. Any
                // other text rejects authentication even though the credentials themselves worked.
                if (sRes != "" && sRes != "OK")
                {
                    authData.Authenticated = false;
                    throw new ApplicationException(sRes);
                }
            }

            // Claims-based and cached forms authentication send the detected cookies on every
            // request. All other methods set network or default Windows credentials with the
            // default authentication mode.
            switch (authData.CurrentAuthentication)
            {
                case AuthenticationType.atClaimsBased:
                case AuthenticationType.atFormsBasedPreCached:
                    try
                    {
                        clientContext.ExecutingWebRequest +=
                            delegate (object sender, WebRequestEventArgs e)
                            {
                                e.WebRequestExecutor.WebRequest.CookieContainer = authData.Cookies;
                            };
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    break;
                default:
                    clientContext.AuthenticationMode = Microsoft.SharePoint.Client.ClientAuthenticationMode.Default;
                    clientContext.Credentials = authData.Credentials;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Zwraca treść komunikatu o powodzie niepowodzenia autentykacji.
        /// </summary>
        /// <returns>Treść komunikatu o błędzie autentykacji.</returns>
        private string GetAuthenticationErrorMessage()
        {
            // Falls back to a generic message when the last authentication left no reason, for
            // example when the user cancelled the credentials dialog.
            if (!string.IsNullOrEmpty(mLastAuthenticationError))
                return mLastAuthenticationError;
            return "Authentication failed.";
        }

        /// <summary>
        /// Sprawdza, czy template istnieje na serwerze
        /// </summary>
        /// <param name="siteURL">Absolutny adres URL strony</param>
        /// <param name="displayName">Nazwa template</param>
        /// <param name="useFormsAuth">Czy używać autentykacji FormsDass</param>
        /// <returns>True jeżeli na serwerze istnieje XML o podanej nazwie</returns>
        public bool ServerTemplateExists(string siteURL, string displayName, bool useFormsAuth)
        {
            return ServerTemplateExists(siteURL, displayName, useFormsAuth, null);
        }

        /// <summary>
        /// Sprawdza, czy template istnieje na serwerze z opcjonalnym uwierzytelnieniem SharePoint.
        /// </summary>
        /// <param name="siteURL">Absolutny adres URL strony.</param>
        /// <param name="displayName">Nazwa template.</param>
        /// <param name="useFormsAuth">Czy używać autentykacji FormsDass.</param>
        /// <param name="authOptions">Opcje auth365.</param>
        /// <returns>True, jeżeli na serwerze istnieje XML o podanej nazwie.</returns>
        public bool ServerTemplateExists(string siteURL, string displayName, bool useFormsAuth, SharePointAuthenticationOptions authOptions)
        {
            // Returns true when the templates list on the root web has an item whose
            // TemplateDisplayName equals displayName. A missing list returns false instead of
            // throwing, while an authentication failure throws.
            using (ClientContext clientContext = new ClientContext(siteURL))
            {
                if (!AuthenticateClientContext(siteURL, clientContext, useFormsAuth, authOptions))
                {
                    throw new ApplicationException(GetAuthenticationErrorMessage());
                }

                Site site = clientContext.Site;
                Web wbsite = site.RootWeb;

                List templates = null;
                try
                {
                    templates = wbsite.Lists.GetByTitle("Lorlevo OCR Templates");
                    clientContext.Load(templates);
                    clientContext.ExecuteQuery();
                }
                catch
                {
                    return false;
                }



                CamlQuery query = new CamlQuery();
                query.ViewXml = "<View><ViewFields><FieldRef Name=\"TemplateDisplayName\" /><FieldRef Name=\"Comment\" /></ViewFields><Query><Where><Eq><FieldRef Name='TemplateDisplayName'/><Value Type='Text'>" + SecurityElement.Escape(displayName) + "</Value></Eq></Where></Query><RowLimit>1</RowLimit></View>";
                ListItemCollection coll = templates.GetItems(query);

                clientContext.Load(coll);
                clientContext.ExecuteQuery();
                return coll.Count > 0;

            }
        }
        /// <summary>
        /// Upload templatki na serwer SPoint
        /// </summary>
        /// <param name="siteURL">Absolutny adres URL strony</param>
        /// <param name="listID">Szczegóły o bibliotece dokumentów do OCR</param>
        /// <param name="displayName">Reference po nazwie</param>
        /// <param name="description">Opis</param>
        /// <param name="templateName">Nazwa templatki XML (bez rozszerzenia)</param>
        /// <param name="xmlTemplate">Zawartość xml</param>
        /// <param name="useFormsAuth">Czy dla przeglądarki Chmury/On-premise)</param>
        /// <returns>OK - jeżeli była ok</returns>
        public string ServerTemplateSave(string siteURL, string listID, string displayName, string description, string templateName, string xmlTemplate, bool useFormsAuth)
        {
            return ServerTemplateSave(siteURL, listID, displayName, description, templateName, xmlTemplate, useFormsAuth, null);
        }

        /// <summary>
        /// Upload templatki na serwer SPoint z opcjonalnym uwierzytelnieniem SharePoint.
        /// </summary>
        /// <param name="siteURL">Absolutny adres URL strony.</param>
        /// <param name="listID">Szczegóły o bibliotece dokumentów do OCR.</param>
        /// <param name="displayName">Reference po nazwie.</param>
        /// <param name="description">Opis.</param>
        /// <param name="templateName">Nazwa templatki XML bez rozszerzenia.</param>
        /// <param name="xmlTemplate">Zawartość xml.</param>
        /// <param name="useFormsAuth">Czy dla przeglądarki Chmury/On premise.</param>
        /// <param name="authOptions">Opcje auth365.</param>
        /// <returns>OK, jeżeli zapis był ok.</returns>
        public string ServerTemplateSave(string siteURL, string listID, string displayName, string description, string templateName, string xmlTemplate, bool useFormsAuth, SharePointAuthenticationOptions authOptions)
        {
            // Stores an XML template as a file in the templates library on the site collection's
            // root web. If the library is missing, it is created with its Library,
            // TemplateDisplayName and Comment fields. An existing item with the same display name
            // is deleted first, then the XML is uploaded under templateName and the three metadata
            // fields are written. The method returns "OK" or the failure message and never throws.
            try
            {
                using (ClientContext clientContext = new ClientContext(siteURL))
                {
                    if (!AuthenticateClientContext(siteURL, clientContext, useFormsAuth, authOptions))
                    {
                        throw new ApplicationException(GetAuthenticationErrorMessage());
                    }

                    Site site = clientContext.Site;
                    Web wbsite = site.RootWeb;

                    clientContext.Load(wbsite);
                    clientContext.ExecuteQuery();

                    // Ścieżka relatywna i nazwa internal do templatki
                    string siteRelativeURL = wbsite.ServerRelativeUrl;
                    if (!siteRelativeURL.EndsWith("/"))
                        siteRelativeURL += "/";
                    // The file path is built from the list title used as a folder name. For
                    // example, root web "/sites/a" gives "/sites/a/", then the list title, a slash
                    // and templateName.
                    siteRelativeURL += "Lorlevo OCR Templates/" + templateName;

                    List templates = null;
                    try
                    {


                        templates = wbsite.Lists.GetByTitle("Lorlevo OCR Templates");
                        clientContext.Load(templates);
                        clientContext.ExecuteQuery();
                    }
                    catch
                    {
                        // GetByTitle fails only when ExecuteQuery runs, so reaching this catch
                        // means the list could not be loaded. A new document library with that
                        // title is created, and if that creation fails, the method returns
                        // instructions for the user.
                        ListCreationInformation ltsNfo = new ListCreationInformation();
                        ltsNfo.Title = "Lorlevo OCR Templates";
                        ltsNfo.TemplateType = (int)ListTemplateType.DocumentLibrary;
                        List newList = wbsite.Lists.Add(ltsNfo);
                        try
                        {
                            clientContext.ExecuteQuery();
                        }
                        catch
                        {
                            return "Cannot create list 'Lorlevo OCR Templates'. Create this list according to instructions from the Administrator and User Guide";
                        }

                        // Passing true for addToDefaultView adds each field to the default view.
                        // No Name attribute is given, so SharePoint derives each internal name
                        // from its DisplayName.
                        newList.Fields.AddFieldAsXml("<Field DisplayName='Library' Type='Text' />", true, AddFieldOptions.DefaultValue);
                        newList.Fields.AddFieldAsXml("<Field DisplayName='TemplateDisplayName' Type='Text' />", true, AddFieldOptions.DefaultValue);
                        newList.Fields.AddFieldAsXml("<Field DisplayName='Comment' Type='Note' NumLines='6' RichText='FALSE' />", true, AddFieldOptions.DefaultValue);
                        try
                        {
                            clientContext.ExecuteQuery();
                        }
                        catch (Exception ex)
                        {
                            return "Cannot add required fields to list 'Lorlevo OCR Templates': " + ex.Message;
                        }
                        templates = newList;
                    }
                    {
                        CamlQuery query = new CamlQuery();
                        query.ViewXml = "<View><ViewFields><FieldRef Name=\"TemplateDisplayName\" /><FieldRef Name=\"Comment\" /></ViewFields><Query><Where><Eq><FieldRef Name='TemplateDisplayName'/><Value Type='Text'>" + SecurityElement.Escape(displayName) + "</Value></Eq></Where></Query><RowLimit>1</RowLimit></View>";
                        ListItemCollection coll = templates.GetItems(query);

                        clientContext.Load(coll);
                        clientContext.ExecuteQuery();

                        // Only the first item with this display name is removed. SaveBinaryDirect
                        // below overwrites any file that has the same file name.
                        if (coll.Count > 0)
                        {
                            ListItem itmToUpdate = coll[0];
                            itmToUpdate.DeleteObject();
                            clientContext.ExecuteQuery();
                        }

                        // Codacja xmla do stream'a + zapis
                        using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                        {
                            // A StreamWriter over a stream writes UTF-8 without a byte-order mark.
                            // The writer is flushed and the stream rewound so SaveBinaryDirect
                            // reads from the start.
                            StreamWriter sw = new StreamWriter(stream);
                            sw.Write(xmlTemplate);
                            sw.Flush();
                            stream.Position = 0;

                            // SaveBinaryDirect sends its own HTTP PUT straight away, outside the
                            // CSOM batch, with overwrite enabled.
                            Microsoft.SharePoint.Client.File.SaveBinaryDirect(clientContext, siteRelativeURL, stream, true);
                        }

                        // Ustawienie metadanych "ręczny XML"
                        Microsoft.SharePoint.Client.File resFile = wbsite.GetFileByServerRelativeUrl(siteRelativeURL);
                        clientContext.Load(resFile);
                        clientContext.ExecuteQuery();

                        resFile.ListItemAllFields["TemplateDisplayName"] = displayName;
                        resFile.ListItemAllFields["Comment"] = description;
                        // Library holds the list id as text. ServerTemplatesGet filters on it to
                        // separate library-specific templates from generic ones, whose Library is
                        // empty.
                        resFile.ListItemAllFields["Library"] = listID;
                        resFile.ListItemAllFields.Update();

                        clientContext.ExecuteQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "OK";
        }
        /// <summary>
        /// Pobranie templatek z SP
        /// </summary>
        /// <param name="siteURL">Absolutny adres URL strony</param>
        /// <param name="listID">Identyfikator biblioteki dokumentów do OCR</param>
        /// <param name="lstZoneOCR">[Out] Lista Templatek</param>
        /// <param name="useFormsAuth">Czy używać uwierzytelniania Forms</param>
        public void ServerTemplatesGet(string siteURL, string listID, List<ZoneOCRTemplates> lstZoneOCR, bool useFormsAuth)
        {
            ServerTemplatesGet(siteURL, listID, lstZoneOCR, useFormsAuth, null);
        }

        /// <summary>
        /// Pobranie templatek z SP z opcjonalnym uwierzytelnieniem SharePoint.
        /// </summary>
        /// <param name="siteURL">Absolutny adres URL strony.</param>
        /// <param name="listID">Identyfikator biblioteki dokumentów do OCR.</param>
        /// <param name="lstZoneOCR">[Out] Lista Templatek.</param>
        /// <param name="useFormsAuth">Czy używać uwierzytelniania Forms.</param>
        /// <param name="authOptions">Opcje auth365.</param>
        public void ServerTemplatesGet(string siteURL, string listID, List<ZoneOCRTemplates> lstZoneOCR, bool useFormsAuth, SharePointAuthenticationOptions authOptions)
        {
            // Adds up to two groups to lstZoneOCR: templates tied to listID, and generic templates
            // with no Library value. Each group is sorted by display name and capped at 100 items.
            // A missing list or any error leaves lstZoneOCR holding whatever was already added and
            // does not throw.
            try
            {
                using (ClientContext clientContext = new ClientContext(siteURL))
                {
                    if (!AuthenticateClientContext(siteURL, clientContext, useFormsAuth, authOptions))
                    {
                        throw new ApplicationException(GetAuthenticationErrorMessage());
                    }

                    Site site = clientContext.Site;
                    Web wbsite = site.RootWeb;
                    List templates = null;
                    try
                    {
                        templates = wbsite.Lists.GetByTitle("Lorlevo OCR Templates");
                        clientContext.Load(templates);
                        clientContext.ExecuteQuery();
                    }
                    catch
                    {
                        return;
                    }

                    // Pobranie templatek specyficznych dla libki
                    ZoneOCRTemplates zot = new ZoneOCRTemplates();
                    zot.Category = ZoneTemplateSource.tsSharePoint;
                    lstZoneOCR.Add(zot);
                    if (!String.IsNullOrEmpty(listID))
                        FillSharePointTemplates(clientContext, templates, "<View><ViewFields><FieldRef Name=\"TemplateDisplayName\" /><FieldRef Name=\"Comment\" /></ViewFields><Query><Where><Eq><FieldRef Name='Library'/><Value Type='Text'>" + SecurityElement.Escape(listID) + "</Value></Eq></Where></Query><OrderBy><FieldRef Name=\"TemplateDisplayName\" /></OrderBy><RowLimit>100</RowLimit></View>", zot.Category, zot.Templates);
                    // When no library templates were found, the first group object is reused for
                    // the generic templates. So with an empty listID or no matches, only one group
                    // exists, relabelled tsSharePointAll. If it is also empty it is removed again,
                    // and lstZoneOCR gains nothing.
                    if (zot.Templates.Count > 0)
                    {
                        zot = new ZoneOCRTemplates();
                        lstZoneOCR.Add(zot);
                    }

                    // Pobranie generycznych templates
                    zot.Category = ZoneTemplateSource.tsSharePointAll;
                    FillSharePointTemplates(clientContext, templates, "<View><ViewFields><FieldRef Name=\"TemplateDisplayName\" /><FieldRef Name=\"Comment\" /></ViewFields><Query><Where><IsNull><FieldRef Name='Library' /></IsNull></Where></Query><OrderBy><FieldRef Name=\"TemplateDisplayName\" /></OrderBy><RowLimit>100</RowLimit></View>", zot.Category, zot.Templates);
                    if (zot.Templates.Count == 0)
                        lstZoneOCR.Remove(zot);
                }
            }
            catch (Exception)
            {
            }
        }

        //FFS-17.0a7292
        //Wzorowane na DownloadDocument z CRMDEHelper - 10.01.2019 UAT (rozwój deprecjacji DownLoadAttachment)
        //Można traktować jako taką delikatną GetStructure
        public SharePointData DownloadDocumentById(string siteURL, Guid lstID, string destinationPath, List<string> allowedExtensions, int itemId)
        {
            // Downloads a list item's file into destinationPath under its FileLeafRef name and
            // returns its location data, with Custom1 holding the local path. Some cases return
            // res early, with the URLs set but no file written and Custom1 not assigned: an item
            // without a file name, a disallowed extension, or a failed stream read.
            SharePointData res = new SharePointData();
            string fileName = "";

            using (ClientContext clientContext = new ClientContext(siteURL))
            {
                if (!AuthenticateClientContext(siteURL, clientContext, false,null))
                {
                    throw new ApplicationException(GetAuthenticationErrorMessage());
                }
                Web oWebsite = clientContext.Web;
                List list = oWebsite.Lists.GetById(lstID);
                clientContext.Load(oWebsite);
                clientContext.Load(list);
                clientContext.Load(list.RootFolder);
                clientContext.ExecuteQuery();

                res.ServerURL = siteURL;
                res.SiteURL = siteURL;
                ListItem item = list.GetItemById(itemId);
                clientContext.Load(item);
                clientContext.ExecuteQuery();
                string itemName = "";
                try
                {
                    // FFS-17.0a7292 7.12.2018 - Na dowolnej wersji SharePoint potraktować ten obiekt za BaseName jeżeli FileLeafRef będzie problemem
                    itemName = item["FileLeafRef"].ToString();
                }
                catch
                {
                    // FFS-17.0a7292 Niestety brak "filename" i pozamiatane a w sumie to typowy wywal nam coś w kodzie i Unknown error :D
                    return res;
                }
                // Extensions are compared in lower case with the leading dot, so the list must
                // hold entries like ".pdf". A null list allows any extension.
                if (allowedExtensions != null)
                {
                    // Tylko wybrane rozszerzenia
                    if (!allowedExtensions.Contains(Path.GetExtension(itemName).ToLower()))
                        return res;
                }

                Microsoft.SharePoint.Client.File file = item.File;
                clientContext.Load(file);
                // OpenBinaryStream only queues the download; pdfStream.Value becomes readable
                // after the ExecuteQuery below.
                ClientResult<Stream> pdfStream = file.OpenBinaryStream();
                try
                {
                    clientContext.ExecuteQuery();
                }
                catch
                {
                    return res;
                }
                //[07.01.2019] Obsługa rekurencji DownLoadAttachemnt from client side
                //=============
                string[] elements = list.RootFolder.ServerRelativeUrl.Split('/');
                // FolderURL is the library's last path segment plus the file's subfolder path.
                // Root folder "/sites/a/Docs" with file "/sites/a/Docs/Sub/x.pdf" gives "Docs" +
                // "/Sub" = "Docs/Sub". A file directly in the library gives just "Docs".
                res.FolderURL = elements[elements.Length - 1];

                string path = file.ServerRelativeUrl.Substring(list.RootFolder.ServerRelativeUrl.Length);
                int p = path.LastIndexOf("/");
                path = path.Substring(0, p);

                res.FolderURL += path;
                //=============


                // NIE MOŻNA zmieniać na szablon "_softstamp.tiff", BO UNIWERSALNOŚĆ ROZWIĄZANIA !!!
                fileName = Path.Combine(destinationPath, itemName);

                // FileMode.Create replaces any local file with the same name. The content is read
                // with one Read call sized to the stream's Length.
                using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = new byte[pdfStream.Value.Length];
                    pdfStream.Value.Read(bytes, 0, (int)pdfStream.Value.Length);
                    fs.Write(bytes, 0, bytes.Length);
                    pdfStream.Value.Close();
                    fs.Flush();
                }





            }

            // FFS-17.0a7292 ADO-202 - wprowadzenie zachowania do metody DownloadAttachment 
            res.Custom1 = fileName;
            return res;
        }
        /// <summary>
        /// Pobranie templatki o zadanej nazwie z SP
        /// </summary>
        /// <param name="siteURL">Absolutny adres URL strony</param>
        /// <param name="fileName">Nazwa XML</param>
        /// <param name="useFormsAuth">Czy używać uwierzytelniania Forms</param>
        /// <returns>Dokument XML z templatką DEStation</returns>
        public XmlDocument ServerTemplateByFileName(string siteURL, string fileName, bool useFormsAuth)
        {
            return ServerTemplateByFileName(siteURL, fileName, useFormsAuth, null);
        }

        /// <summary>
        /// Pobranie templatki o zadanej nazwie z SP z opcjonalnym uwierzytelnieniem SharePoint.
        /// </summary>
        /// <param name="siteURL">Absolutny adres URL strony.</param>
        /// <param name="fileName">Nazwa XML.</param>
        /// <param name="useFormsAuth">Czy używać uwierzytelniania Forms.</param>
        /// <param name="authOptions">Opcje auth365.</param>
        /// <returns>Dokument XML z templatką DEStation.</returns>
        public XmlDocument ServerTemplateByFileName(string siteURL, string fileName, bool useFormsAuth, SharePointAuthenticationOptions authOptions)
        {
            // Downloads the named file from the templates library on the root web and parses it as
            // XML. Authentication failures throw an ApplicationException, and a missing file or
            // invalid XML is thrown to the caller as an exception.
            XmlDocument res = new XmlDocument();
            using (ClientContext clientContext = new ClientContext(siteURL))
            {
                if (!AuthenticateClientContext(siteURL, clientContext, useFormsAuth, authOptions))
                {
                    throw new ApplicationException(GetAuthenticationErrorMessage());
                }

                Site site = clientContext.Site;
                Web wbsite = site.RootWeb;
                clientContext.Load(wbsite);
                clientContext.ExecuteQuery();

                // Ścieżka relatywna do templatki
                string siteRelativeURL = wbsite.ServerRelativeUrl;
                if (!siteRelativeURL.EndsWith("/"))
                    siteRelativeURL += "/";
                siteRelativeURL += "Lorlevo OCR Templates/" + fileName;

                //Pobranie templatki
                FileInformation fi = Microsoft.SharePoint.Client.File.OpenBinaryDirect(clientContext, siteRelativeURL);
                using (StreamReader stmReader = new StreamReader(fi.Stream))
                {
                    res.LoadXml(stmReader.ReadToEnd());
                }
            }
            return res;
        }
        /// <summary>
        /// Pomocnicza - wypełnienie kolekcji TemplateDefinitions
        /// </summary>
        /// <param name="clientContext"></param>
        /// <param name="templatesList"></param>
        /// <param name="sViewXml"></param>
        /// <param name="Category"></param>
        /// <param name="lstRes"></param>
        private void FillSharePointTemplates(ClientContext clientContext, List templatesList, string sViewXml, ZoneTemplateSource Category, List<TemplateDefinition> lstRes)
        {
            // Runs the given CAML view against the templates list in one round trip and appends a
            // TemplateDefinition for each item, stamped with Category. Title and comment stay
            // unset when their fields are null, while FileLeafRef is read without a null check.
            CamlQuery query = new CamlQuery();
            query.ViewXml = sViewXml;
            ListItemCollection coll = templatesList.GetItems(query);

            // Pobranie obiektów z SP
            clientContext.Load(coll);
            clientContext.ExecuteQuery();

            // Przejście po otrzymanych referencjach do plików
            foreach (ListItem li in coll)
            {
                TemplateDefinition td = new TemplateDefinition();
                if (li["TemplateDisplayName"] != null)
                    td.Title = li["TemplateDisplayName"].ToString();
                if (li["Comment"] != null)
                    td.Comment = li["Comment"].ToString();
                td.Category = Category;
                td.FileName = li["FileLeafRef"].ToString();
                lstRes.Add(td);
            }
        }
        /// <summary>
        /// Sprawdzenie czy włączona opcja logowania do katalogu aplikacji
        /// </summary>
        private void SetLogStatus()
        {
            try
            {
                // Sprawdź, czy istnieje Log.txt
                string spath = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                spath = spath.Substring(8).Replace("/", "\\");
                spath = spath.Substring(0, spath.LastIndexOf("\\"));

                if (System.IO.File.Exists(spath + "\\log.txt"))
                {
                    spath = spath + "\\log\\";
                    if (!System.IO.Directory.Exists(spath))
                        System.IO.Directory.CreateDirectory(spath);

                    mLogPath = spath;
                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Appends one timestamped line to a per-day file in mLogPath and does nothing when logging
        /// is off. The file name joins year, month and day without zero padding, so month 3 and day
        /// 5 give a name ending in "35.log". Write errors are ignored, and FileShare.ReadWrite lets
        /// other handles keep the file open at the same time.
        /// </summary>
        public void WriteToLog(string info)
        {
            if (mLogPath == "")
                return;
            try
            {

                DateTime Dnes = DateTime.Now;
                string spath = mLogPath + Dnes.Year.ToString() + Dnes.Month.ToString() + Dnes.Day.ToString() + ".log";


                System.IO.FileStream fl = new System.IO.FileStream(spath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                System.IO.StreamWriter sw = new System.IO.StreamWriter(fl);
                sw.WriteLine(System.DateTime.Now.ToString() + ":  SPSHelper: " + info);
                sw.Flush();

                sw.Close();
                fl.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Writes only when options exist and Auth365LogEnabled is set, so calls with null options
        /// stay silent. The log folder sits beside the entry executable, or beside this assembly
        /// when there is no managed entry assembly, and does not depend on log.txt. Files are named
        /// yyyyMMdd_auth365.log, and each line has a millisecond timestamp.
        /// </summary>
        private void WriteAuth365Log(SharePointAuthenticationOptions authOptions, string info)
        {
            if (authOptions == null || !authOptions.Auth365LogEnabled)
                return;
            try
            {
                string executablePath = Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location : Assembly.GetExecutingAssembly().Location;
                string spath = Path.Combine(Path.GetDirectoryName(executablePath), "log");
                if (!Directory.Exists(spath))
                    Directory.CreateDirectory(spath);
                DateTime Dnes = DateTime.Now;
                string fileName = Dnes.ToString("yyyyMMdd") + "_auth365.log";
                string fullPath = Path.Combine(spath, fileName);
                using (System.IO.FileStream fl = new System.IO.FileStream(fullPath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fl))
                    sw.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ":  Auth365: " + info);
            }
            catch
            {
            }
        }
    }
}
