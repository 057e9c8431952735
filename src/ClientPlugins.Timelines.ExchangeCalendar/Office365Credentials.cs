using Microsoft.Identity.Client;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Holds the signed-in state; every setter is private, so it changes only through the
    /// constructor and the two Set methods.
    /// </summary>
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        // This is the serialized token cache. This is for internal use only.
        internal byte[] SerializedTokenCache { get; private set; }

        // This is the serialized token cache format. This is set automatically. This is for internal use only.
        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// Caches the authenticated users auth token
        /// </summary>
        /// <param name="validUntilUtc">Valid auth results UTC end time.</param>
        /// <param name="accessToken">The access token.</param>
        /// <param name="email">The user's email</param>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {

        }

        /// <summary>
        ///  This is called by the <see cref="Office365Authentication"/>.
        /// </summary>
        /// <param name="authResult">Valid authentication results received from graph API.</param>
        /// <param name="serializedTokenCache">The serialized Token cache.</param>
        /// <param name="serializedTokenCacheFormat">The format of the serialized token cache.</param>
        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // Stored in UTC, matching the name, whatever offset the result carries.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            Email = authResult.Account.Username;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
            SerializedTokenCache = serializedTokenCache;
            AccessToken = authResult.AccessToken;
        }

        /// <summary>
        /// Used to initialize the credentials from the delegate options.
        /// </summary>
        /// <param name="timeline"></param>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            // An unparsable expiry becomes MinValue, so the stored token reads as already expired
            // rather than failing to load.
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                ValidUntilUtc = DateTimeOffset.MinValue;
            }
            AccessToken = timeline.AccessToken;
            // The stored cache is widened element by element into bytes; each value is cast to
            // byte, so values above 255 keep only their low 8 bits.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
