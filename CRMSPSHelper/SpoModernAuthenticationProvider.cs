/*
 * Obtains delegated access tokens for SharePoint Online sites and for Microsoft Graph through MSAL
 * public client applications. Each request first looks in an in-memory token dictionary, then
 * tries silent acquisition with the first account MSAL has cached, and otherwise falls back to an
 * interactive sign-in in the system browser. Built applications and tokens live in two static
 * dictionaries that every caller shares, guarded by one lock. MSAL's async calls are blocked on
 * synchronously, so callers wait until any sign-in finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using eDocDefinitions;
using Microsoft.Identity.Client;
using Microsoft.SharePoint.Client;

namespace CRMSPSHelper
{
    internal static class SpoModernAuthenticationProvider
    {
        /// <summary>
        /// Optional sink for progress messages; when it is null, messages are dropped.
        /// </summary>
        public static Action<string> Logger;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Keyed by "clientId|authority" with no resource part, so SharePoint and Graph requests
        /// for the same client and tenant share one MSAL application and its account cache.
        /// </summary>
        private static readonly Dictionary<string, IPublicClientApplication> Applications = new Dictionary<string, IPublicClientApplication>();
        /// <summary>
        /// Keyed by client, authority and resource, or "graph" for Graph tokens; entries are
        /// overwritten but never removed.
        /// </summary>
        private static readonly Dictionary<string, AuthenticationResult> AccessTokens = new Dictionary<string, AuthenticationResult>();

        public static string AcquireAccessToken(string siteUrl, SharePointAuthenticationOptions options)
        {
            return AcquireAccessToken(siteUrl, options, CancellationToken.None);
        }

        /// <summary>
        /// Throws ApplicationException when options is null or lacks a configured app registration;
        /// siteUrl must be an absolute URL, or the Uri constructor throws.
        /// </summary>
        public static string AcquireAccessToken(string siteUrl, SharePointAuthenticationOptions options, CancellationToken cancellationToken)
        {
            if (options == null || !options.CustomerAppRegistrationConfigured)
                throw new ApplicationException(
                    "SharePoint Online modern authentication requires Tenant ID and Client ID.");

            Uri siteUri = new Uri(siteUrl);
            string resource = siteUri.Scheme + "://" + siteUri.Host;
            string[] scopes = new string[] { resource + "/.default" };
            string authority = "https://login.microsoftonline.com/" + options.TenantId;
            string cacheKey = options.ClientId + "|" + authority + "|" + resource;

            // The lock covers only the lookup, so two threads that miss at the same time may both
            // acquire a token, and the later SetCachedToken call replaces the earlier entry.
            lock (SyncRoot)
            {
                AuthenticationResult cachedToken;
                // An empty stored token, or one that expires within five minutes, counts as a miss
                // and leads to a fresh acquisition.
                if (AccessTokens.TryGetValue(cacheKey, out cachedToken) && IsUsable(cachedToken))
                {
                    Log("MSAL SharePoint. Reusing cached access token. Resource=" + resource);
                    return cachedToken.AccessToken;
                }
            }

            var app = GetApplication(options.ClientId, authority);
            Log("MSAL SharePoint. Reading accounts. Resource=" + resource);
            // Only the first cached account is tried; any other cached accounts are ignored.
            var account = app.GetAccountsAsync().ConfigureAwait(false).GetAwaiter().GetResult().FirstOrDefault();
            Log(account == null ? "MSAL SharePoint. No cached account." : "MSAL SharePoint. Cached account found.");

            // Only the silent attempt is wrapped: MsalUiRequiredException falls through to
            // interactive sign-in, while any other exception reaches the caller.
            try
            {
                if (account != null)
                {
                    Log("MSAL SharePoint. Acquiring token silently.");
                    var silent = app.AcquireTokenSilent(scopes, account).ExecuteAsync(cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                    Log("MSAL SharePoint. Silent token acquired.");
                    SetCachedToken(cacheKey, silent);
                    return silent.AccessToken;
                }
            }
            catch (MsalUiRequiredException)
            {
                Log("MSAL SharePoint. Interactive sign-in required.");
            }

            Log("MSAL SharePoint. Starting interactive token acquisition.");
            // SelectAccount lets the user pick which account to sign in with; the system browser
            // is used instead of an embedded view, which relies on the localhost redirect URI set
            // in GetApplication.
            var result = app.AcquireTokenInteractive(scopes)
                .WithPrompt(Prompt.SelectAccount)
                .WithUseEmbeddedWebView(false)
                .ExecuteAsync(cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
            Log("MSAL SharePoint. Interactive token acquired.");
            SetCachedToken(cacheKey, result);
            return result.AccessToken;
        }

        public static string AcquireGraphAccessToken(SharePointAuthenticationOptions options)
        {
            return AcquireGraphAccessToken(options, CancellationToken.None);
        }

        /// <summary>
        /// Follows the same cache, silent, then interactive path as the SharePoint overload, with a
        /// fixed Graph scope. The key suffix "|graph" cannot collide with SharePoint keys, which
        /// end in a URL.
        /// </summary>
        public static string AcquireGraphAccessToken(SharePointAuthenticationOptions options, CancellationToken cancellationToken)
        {
            if (options == null || !options.CustomerAppRegistrationConfigured)
                throw new ApplicationException(
                    "SharePoint Online modern authentication requires Tenant ID and Client ID.");

            string[] scopes = new string[] { "https://graph.microsoft.com/.default" };
            string authority = "https://login.microsoftonline.com/" + options.TenantId;
            string cacheKey = options.ClientId + "|" + authority + "|graph";

            lock (SyncRoot)
            {
                AuthenticationResult cachedToken;
                if (AccessTokens.TryGetValue(cacheKey, out cachedToken) && IsUsable(cachedToken))
                {
                    Log("MSAL Graph. Reusing cached access token.");
                    return cachedToken.AccessToken;
                }
            }

            var app = GetApplication(options.ClientId, authority);
            Log("MSAL Graph. Reading accounts.");
            var account = app.GetAccountsAsync().ConfigureAwait(false).GetAwaiter().GetResult().FirstOrDefault();
            Log(account == null ? "MSAL Graph. No cached account." : "MSAL Graph. Cached account found.");

            try
            {
                if (account != null)
                {
                    Log("MSAL Graph. Acquiring token silently.");
                    var silent = app.AcquireTokenSilent(scopes, account).ExecuteAsync(cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                    Log("MSAL Graph. Silent token acquired.");
                    SetCachedToken(cacheKey, silent);
                    return silent.AccessToken;
                }
            }
            catch (MsalUiRequiredException)
            {
                Log("MSAL Graph. Interactive sign-in required.");
            }

            Log("MSAL Graph. Starting interactive token acquisition.");
            var result = app.AcquireTokenInteractive(scopes)
                .WithPrompt(Prompt.SelectAccount)
                .WithUseEmbeddedWebView(false)
                .ExecuteAsync(cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
            Log("MSAL Graph. Interactive token acquired.");
            SetCachedToken(cacheKey, result);
            return result.AccessToken;
        }
        public static void PreAcquireGraphAccessToken(SharePointAuthenticationOptions options)
        {
            PreAcquireGraphAccessToken(options, CancellationToken.None);
        }

        /// <summary>
        /// Discards the token; it only triggers any needed sign-in and fills both caches ahead of
        /// later Graph calls.
        /// </summary>
        public static void PreAcquireGraphAccessToken(SharePointAuthenticationOptions options, CancellationToken cancellationToken)
        {
            AcquireGraphAccessToken(options, cancellationToken);
        }

        private static IPublicClientApplication GetApplication(string clientId, string authority)
        {
            string applicationKey = clientId + "|" + authority;
            // Lookup and build share one lock, so each key gets one application even under
            // concurrent first calls.
            lock (SyncRoot)
            {
                IPublicClientApplication application;
                if (Applications.TryGetValue(applicationKey, out application))
                    return application;

                application = PublicClientApplicationBuilder
                    .Create(clientId)
                    .WithAuthority(authority, true)
                    .WithRedirectUri("http://localhost")
                    .Build();

                Applications[applicationKey] = application;
                return application;
            }
        }

        private static void Log(string message)
        {
            System.Action<string> logger = Logger;
            if (logger != null)
                logger(message);
        }

        private static bool IsUsable(AuthenticationResult token)
        {
            // With the five-minute margin, a token expiring at 10:04 fails this check at 10:00,
            // because 10:04 is not later than 10:05, so it is renewed.
            return !string.IsNullOrEmpty(token.AccessToken) && token.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(5);
        }

        private static void SetCachedToken(string cacheKey, AuthenticationResult token)
        {
            lock (SyncRoot)
            {
                // Replaces any earlier token stored under the same key.
                AccessTokens[cacheKey] = token;
            }
        }
    }
}
