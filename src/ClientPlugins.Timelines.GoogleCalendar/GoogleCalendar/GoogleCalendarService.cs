/*
 * Signs a user in to Google with OAuth through the browser, keeps the tokens in a file store in
 * the content folder keyed by user id, and reads that user's calendar list and events through the
 * Google Calendar API. Each read builds a fresh CalendarService from the stored credentials, and
 * both the calendar and the event listings follow page tokens to the last page. GetCalendarEvents
 * joins the two: it looks up each requested calendar's title and colour in the full list and
 * fetches its events, giving one group per requested id in the order the ids were given.
 */
using System.ComponentModel;
using System.Globalization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// Signs in to Google and reads calendars through the Google Calendar API, at
    /// GOOGLE_CALENDAR_API_URL when that is set. Each user's sign-in is kept by user id in the
    /// plug-in's content folder.
    /// </summary>
    public class GoogleCalendarService
    {
        public const string IconId = "GoogleCalendar";

        private const string ClientId = "000000000000-placeholder.apps.googleusercontent.com";
        private const string ClientSecret = "placeholder";

        /// <summary>
        /// Given to FileDataStore with fullPath true, so it is used as the folder itself rather
        /// than as a name under the application-data folder.
        /// </summary>
        private readonly string contentDir;

        public GoogleCalendarService(string contentDir)
        {
            this.contentDir = contentDir;
        }

        /// <summary>The stored sign-in of the user, else a new one through the browser.</summary>
        public Task<UserCredential> GetCredentialsAsync(string userId, CancellationToken cancellationToken) =>
            GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                new[] { CalendarService.Scope.CalendarReadonly },
                userId,
                cancellationToken,
                new FileDataStore(contentDir, true));

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string userId)
        {
            // Building the service signs in first, which opens the browser when no tokens are
            // stored for this user id.
            var calendars = await GetCalendars(await CreateService(userId).ConfigureAwait(false)).ConfigureAwait(false);
            return calendars.Select(c => new GoogleCalendarListItem { Id = c.Id, Name = c.Summary }).ToArray();
        }

        /// <summary>One group a chosen calendar, with its events that overlap from..to; none without a selection.</summary>
        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Without a selection there is no sign-in and no network call.
            if (calendarIds == null || calendarIds.Length == 0)
                return Array.Empty<CalendarEventGroup>();
            var service = await CreateService(timelineKey).ConfigureAwait(false);
            // ToDictionary expects each calendar id once in the list.
            var calendars = (await GetCalendars(service).ConfigureAwait(false)).ToDictionary(c => c.Id);
            var groups = new List<CalendarEventGroup>();
            // Calendars are fetched one after another, each awaited before the next starts.
            foreach (var calendarId in calendarIds)
            {
                // An id missing from the user's list still gets a group, titled with the id itself
                // and with colour 0, and its events are still requested, so an API error for it
                // fails the whole call.
                calendars.TryGetValue(calendarId, out var calendar);
                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = calendar?.Summary ?? calendarId,
                    Color = ToColor(calendar?.BackgroundColor),
                    CalendarEvents = await GetEvents(service, calendarId, from, to).ConfigureAwait(false)
                });
            }
            return groups.ToArray();
        }

        private async Task<CalendarService> CreateService(string userId)
        {
            var initializer = new BaseClientService.Initializer
            {
                HttpClientInitializer = await GetCredentialsAsync(userId, CancellationToken.None).ConfigureAwait(false)
            };
            // Unset, the library's default base URI stays in place.
            var baseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API_URL");
            if (baseUri != null)
                initializer.BaseUri = baseUri;
            return new CalendarService(initializer);
        }

        private static async Task<List<CalendarListEntry>> GetCalendars(CalendarService service)
        {
            var calendars = new List<CalendarListEntry>();
            string pageToken = null;
            // A do-while sends the first request without a token, and a null NextPageToken ends
            // it; an empty page may have null Items, which adds nothing.
            do
            {
                var request = service.CalendarList.List();
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                calendars.AddRange(page.Items ?? new List<CalendarListEntry>());
                pageToken = page.NextPageToken;
            } while (pageToken != null);
            return calendars;
        }

        private static async Task<CalendarEvent[]> GetEvents(CalendarService service, string calendarId, DateTime from, DateTime to)
        {
            var events = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = service.Events.List(calendarId);
                // The API returns events overlapping the range: those ending after TimeMin and
                // starting before TimeMax.
                request.TimeMin = from;
                request.TimeMax = to;
                // Expands recurring events into their instances, each with its own start and end.
                request.SingleEvents = true;
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                // All-day events carry Date instead of a date-time, which marks IsAllDay. ToTime
                // puts such a date at local midnight with the local offset of that day, so an
                // all-day event's end is midnight after its last day, because Google's end date is
                // exclusive; a timed event keeps its instant and is shown in the local offset.
                events.AddRange((page.Items ?? new List<Event>()).Select(e => new CalendarEvent
                {
                    Id = e.Id,
                    Summary = e.Summary,
                    Location = e.Location,
                    Description = e.Description,
                    IsAllDay = e.Start.Date != null,
                    StartTime = ToTime(e.Start),
                    EndTime = ToTime(e.End)
                }));
                pageToken = page.NextPageToken;
            } while (pageToken != null);
            return events.ToArray();
        }

        /// <summary>A timed event's time in local time; an all-day event's date at local midnight.</summary>
        private static DateTimeOffset ToTime(EventDateTime time) => time.Date != null
            ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
            : DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture).ToLocalTime();

        /// <summary>
        /// Expects "#rrggbb": the characters at 1-2, 3-4 and 5-6 are hex red, green and blue, so
        /// "#3366cc" gives 51, 102 and 204. Null or empty gives 0, and a shorter string throws.
        /// </summary>
        private static int ToColor(string hexColor) => string.IsNullOrEmpty(hexColor)
            ? 0
            : ColorHelper.RgbValuesToColor(Convert.ToInt32(hexColor.Substring(1, 2), 16), Convert.ToInt32(hexColor.Substring(3, 2), 16), Convert.ToInt32(hexColor.Substring(5, 2), 16));
    }

    /// <summary>
    /// One per requested calendar id, with the colour already converted by ToColor.
    /// </summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    /// <summary>A calendar of the account, as the add-timeline page lists it with a tick.</summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string Name { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                isChecked = value;
                // Raised on every set, even when the value does not change; Id and Name raise
                // nothing.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }
}
