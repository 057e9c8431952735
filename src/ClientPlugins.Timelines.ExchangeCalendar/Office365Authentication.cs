/*
 * Gets Microsoft Graph access tokens through MSAL and writes each result into a shared
 * Office365Credentials object. Interactive sign-in builds a public client, prompts the user, and
 * passes the token plus the serialized token cache to SetGlobalCredentials. Silent refresh first
 * loads the stored cache bytes, fills a new client's cache from them in a before-access hook, and
 * uses the first cached account. If MSAL reports that UI is required, it falls back to interactive
 * sign-in. The serializedTokenCache field carries the cache between the two hooks and
 * SetGlobalCredentials.
 */
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        readonly Office365Credentials o365Credentials;

        // This is the serialized token cache. This is for internal use only.
        private byte[] serializedTokenCache;

        // Current active name of MSAL cache.
        private const string TokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            o365Credentials = globalCredentials;
        }

        /// <summary>
        /// It retrieves the valid token to access Exchange Online using OAuth.
        /// </summary>
        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                                                    .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                                                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                                                    .Build();
            // Registered before the sign-in so that the token it writes is serialized into
            // serializedTokenCache before SetGlobalCredentials reads the field.
            app.UserTokenCache.SetAfterAccess(AfterTokenCacheAccess);

            var authenticationResult = await app
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);

            o365Credentials.SetGlobalCredentials(authenticationResult, serializedTokenCache, TokenCacheFormat);
        }

        /// <summary>
        /// It refresh the token silently with the app registration creds.
        /// </summary>
        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // Loaded first so that BeforeTokenCacheAccess has bytes to put into the new
                // client's cache.
                serializedTokenCache = o365Credentials.SerializedTokenCache;
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                                                            .WithRedirectUri(AuthenticationConstants.ReplyUri)
                                                            .Build();
                    // This client's in-memory cache starts empty, so without this hook
                    // GetAccountsAsync could not see accounts from earlier sign-ins.
                    app.UserTokenCache.SetBeforeAccess(BeforeTokenCacheAccess);

                    IEnumerable<IAccount> accounts = await app.GetAccountsAsync()
                                                              .ConfigureAwait(false);

                    // When the silent call changes the cache, for example after a refresh, this
                    // hook re-serializes it so the updated bytes reach the credentials.
                    app.UserTokenCache.SetAfterAccess(AfterTokenCacheAccess);
                    // With no cached account, FirstOrDefault gives null and MSAL throws
                    // MsalUiRequiredException, which leads to interactive sign-in below. With
                    // several accounts, only the first is tried.
                    var authenticationResult = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                                                        .ExecuteAsync(cancellationToken);
                    o365Credentials.SetGlobalCredentials(authenticationResult, serializedTokenCache, TokenCacheFormat);
                }
            }
            catch (Exception ex)
            {
                // Only the UI-required case is retried. Other errors are logged and not rethrown,
                // so the credentials keep their earlier values.
                if (ex is MsalUiRequiredException)
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                else
                    ApplicationLog.WriteError(ex);
            }
        }

        void BeforeTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            // A null value means nothing is stored yet, and the cache stays empty.
            if (serializedTokenCache != null)
            {
                try
                {
                    // The MSAL v3 format is tried first because AfterTokenCacheAccess writes that
                    // format. The ADAL v3 format is the fallback, and each failure is only logged.
                    args.TokenCache.DeserializeMsalV3(serializedTokenCache, false);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(serializedTokenCache);
                    }
                    catch (Exception exception)
                    {
                        ApplicationLog.WriteError(exception);
                    }
                }
            }
        }

        void AfterTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            // Reads that do not change the cache leave the stored bytes as they are.
            if (args.HasStateChanged)
            {
                serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
