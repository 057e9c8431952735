/*
 * Fetches the signed-in user's events in a time range, and the mailbox time zone, from Microsoft
 * Graph with a bearer token. Both calls go through Get, which sends an authorised GET and parses
 * the body as a JSON node. Event pages are followed by their @odata.nextLink until none is left,
 * and all pages are joined into one array.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>Reads the signed-in user's calendar from Microsoft Graph, at GRAPH_API_URL when that is set.</summary>
    public class DataAccessApi
    {
        private static readonly HttpClient HttpClient = new();
        /// <summary>
        /// Web defaults match property names case-insensitively, so "isAllDay" in the JSON binds to
        /// IsAllDay in the models.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private static string BaseUrl => Environment.GetEnvironmentVariable("GRAPH_API_URL") ?? "https://graph.microsoft.com/v1.0/";

        public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
        {
            var items = new List<CalendarItem>();
            // The "o" format keeps the kind: a Utc value ends in Z, a Local one carries its offset
            // and an Unspecified one has neither.
            var url = $"{BaseUrl}me/calendarView?startDateTime={Uri.EscapeDataString(from.ToString("o"))}&endDateTime={Uri.EscapeDataString(to.ToString("o"))}";
            while (url != null)
            {
                var page = await Get(accessToken, url).ConfigureAwait(false);
                items.AddRange(page["value"].Deserialize<CalendarItem[]>(JsonOptions));
                // The next link is a full URL and is used as it is; a missing one converts to null
                // and ends the loop.
                url = (string)page["@odata.nextLink"];
            }
            return items.ToArray();
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            (await Get(accessToken, BaseUrl + "me/mailboxSettings").ConfigureAwait(false)).Deserialize<Office365TimeZone>(JsonOptions);

        private static async Task<JsonNode> Get(string accessToken, string url)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            // A non-success status throws, so a failure on any page discards the pages already
            // read.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<JsonNode>().ConfigureAwait(false);
        }
    }
}
