/*
 * Fetches calendar items and the calendar time-zone setting through the data access API, first
 * making sure the shared credentials hold an access token that stays valid for at least two more
 * minutes. When the token is stale, it runs either a full authentication or a silent refresh,
 * depending on whether a serialized token cache exists. It then optionally copies the renewed
 * credentials onto a timeline and saves that timeline through the messaging client.
 */
#nullable enable
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Diagnostics;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication authentication;
    /// <summary>
    /// Its access token is read after authentication and passed to every data call; its values are
    /// also copied onto a timeline when one is given.
    /// </summary>
    private readonly Office365Credentials globCredentials;
    private readonly TimelinesMessageClient timelinesMessageClient;
    private readonly DataAccessApi dataAccessApi;

    public Office365CalendarService(Office365Credentials globCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi)
    {
        this.globCredentials = globCredentials;
        this.authentication = authentication;
        this.timelinesMessageClient = timelinesMessageClient;
        this.dataAccessApi = dataAccessApi;
    }
        
    public async Task<CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
    {
        await AuthenticateIfNeeded(timeline).ConfigureAwait(false);
        return await dataAccessApi.GetCalendarItems(globCredentials.AccessToken, from, to).ConfigureAwait(false);
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await AuthenticateIfNeeded(timeline).ConfigureAwait(false);
        return await dataAccessApi.GetCalendarTimeZoneSetting(globCredentials.AccessToken).ConfigureAwait(false);
    }

    private async Task AuthenticateIfNeeded(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        // Renews when expiry falls within two minutes of now; for example, a token valid until
        // 10:01 is renewed at 10:00, so no request starts with a nearly expired token.
        if (globCredentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(2))
        {
            // With no serialized cache, a full sign-in runs; otherwise the cache allows a silent
            // refresh.
            if (globCredentials.SerializedTokenCache == null)
            {
                await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }

            // Without a timeline, the renewed credentials are not copied or saved anywhere here.
            if (timeline != null)
            {
                SaveCredentialsToTimeline(timeline);   
            }
        }
    }

    private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = globCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globCredentials.ValidUntilUtc);
        // Each cache element is widened to an int for storage on the timeline; the null-forgiving
        // operator assumes authentication left a cache in place.
        timeline.SerializedTokenCache = globCredentials.SerializedTokenCache!.Select(x => (int)x).ToArray();
        timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;
        // Blocks until the save completes, then copies the returned timestamp back so the caller's
        // timeline object matches the saved one.
        var updatedTimeline = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
        timeline.Timestamp = updatedTimeline.Timestamp;
    }
} 
