/*
 * Obtains Microsoft Graph tokens through MSAL, either interactively or silently from a stored
 * token cache, and hands each result with the cache bytes to the shared Office365Credentials. The
 * silent path first copies the stored cache into a field. The before-access callback loads that
 * field into MSAL's cache, and the after-access callback writes the changed cache back into the
 * field. The silent path switches to interactive sign-in when asked to or when MSAL demands user
 * interaction, and it logs other exceptions without rethrowing them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Null means no stored cache, so MSAL starts with an empty cache.
        /// </summary>
        private byte[] _serializedMsalV2TokenCache;
        /// <summary>
        /// Label saved with the bytes, matching the SerializeMsalV3 output.
        /// </summary>
        private const string SerializedTokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            // Accepts work, school and personal Microsoft accounts, with authority validation on.
            var applicationMsal = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // With no before-access callback, the stored cache is not loaded, and the field
            // receives whatever this sign-in writes.
            applicationMsal.UserTokenCache.SetAfterAccess(AfterAccessNotification);

            var authenticationResult = await applicationMsal
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);

            _globalCredentials.SetGlobalCredentials(authenticationResult, _serializedMsalV2TokenCache, SerializedTokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // Must run before any MSAL call so BeforeAccessNotification has bytes to
                // deserialize.
                _serializedMsalV2TokenCache = _globalCredentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken)
                        .ConfigureAwait(false);
                    return;
                }

                var applicationMsal = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                // Set before GetAccountsAsync, which reads the cache to list accounts.
                applicationMsal.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);
                applicationMsal.UserTokenCache.SetAfterAccess(AfterAccessNotification);
                var accounts = await applicationMsal.GetAccountsAsync()
                    .ConfigureAwait(false);

                // With an empty cache there is no account, and MSAL raises
                // MsalUiRequiredException, handled below.
                var authenticationResult = await applicationMsal.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                    .ExecuteAsync();

                _globalCredentials.SetGlobalCredentials(authenticationResult, _serializedMsalV2TokenCache, SerializedTokenCacheFormat);
                applicationMsal = null;
            }
            catch (Exception e)
            {
                if (e is MsalUiRequiredException)
                {
                    await AuthenticateAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Credentials stay unchanged on other failures.
                    ApplicationLog.WriteError(e);
                }
            }
        }


        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (_serializedMsalV2TokenCache != null)
            {
                try
                {
                    args.TokenCache.DeserializeMsalV3(_serializedMsalV2TokenCache);
                }
                catch (Exception e)
                {
                    // Falls back to the older ADAL format; if both fail, the cache stays empty.
                    ApplicationLog.WriteError(e);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_serializedMsalV2TokenCache);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                    }
                }
            }
        }

        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // Unchanged reads leave the loaded bytes in place.
            if (args.HasStateChanged)
            {
                _serializedMsalV2TokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
