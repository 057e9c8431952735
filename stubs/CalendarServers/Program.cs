// Stands in for the calendar servers on loopback: Microsoft Graph (me/calendarView, me/mailboxSettings),
// Exchange Web Services (FindItem with a CalendarView) and the Google Calendar API (users/me/calendarList,
// calendars/{id}/events), all served from one JSON data file. Usage: CalendarServers PORT DATA_FILE
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

CalendarServer.Start($"http://127.0.0.1:{args[0]}/", args[1]);
Console.WriteLine($"serving {args[1]} on http://127.0.0.1:{args[0]}/ (graph/, ews, google/calendar/v3/)");
Thread.Sleep(Timeout.Infinite);

public static class CalendarServer
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static HttpListener Start(string prefix, string dataFile)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context, JsonNode.Parse(File.ReadAllText(dataFile))));
            }
        });
        return listener;
    }

    private static void Serve(HttpListenerContext context, JsonNode data)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath;
        var authorization = request.Headers["Authorization"];
        string body = null;
        var status = 200;
        try
        {
            // Answers are unauthorised unless the header matches the one fixed credential in the
            // data file for that service, as plain text equality; the real services check the
            // token or account itself.
            if (path.StartsWith("/graph/"))
                body = authorization != "Bearer " + data["graphAccessToken"] ? Unauthorized(out status) : Graph(path["/graph/".Length..], request, data);
            else if (path == "/ews")
                body = authorization != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data["ewsAccount"]}:{data["ewsPassword"]}"))
                    ? Unauthorized(out status)
                    : Ews(XDocument.Load(request.InputStream), data);
            else if (path.StartsWith("/google/calendar/v3/"))
                body = authorization != "Bearer " + data["googleAccessToken"] ? Unauthorized(out status) : Google(path["/google/calendar/v3/".Length..], request, data);
        }
        catch (Exception exception)
        {
            // Any failure, such as a missing query parameter or an unreadable SOAP body, gives 400
            // with a small JSON error on all three paths, EWS included, unlike the real services'
            // own error formats.
            status = 400;
            body = new JsonObject { ["error"] = exception.Message }.ToJsonString();
        }
        if (body == null)
            status = 404;
        context.Response.StatusCode = status;
        context.Response.ContentType = body?.StartsWith('<') == true ? "text/xml; charset=utf-8" : "application/json; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(body ?? "{}");
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private static string Unauthorized(out int status)
    {
        status = 401;
        return "{\"error\":\"unauthorized\"}";
    }

    private static DateTime Time(string text) => DateTime.Parse(text, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

    private static IEnumerable<JsonNode> Overlapping(JsonNode events, DateTime from, DateTime to, Func<JsonNode, (DateTime Start, DateTime End)> times) =>
        events.AsArray().Where(e => times(e).End > from && times(e).Start < to);

    private static (DateTime Start, DateTime End) MailboxEventTimes(JsonNode e) => (Time((string)e["start"]), Time((string)e["end"]));

    private static string Graph(string path, HttpListenerRequest request, JsonNode data)
    {
        if (path == "me/mailboxSettings")
            return new JsonObject { ["timeZone"] = (string)data["mailboxTimeZone"] }.ToJsonString();
        if (path != "me/calendarView")
            return null;
        // All overlapping events come in one answer with no @odata.nextLink, where Graph pages
        // long results, so the client's paging loop runs once here.
        var events = Overlapping(data["events"], Time(request.QueryString["startDateTime"]), Time(request.QueryString["endDateTime"]),
            MailboxEventTimes);
        return new JsonObject
        {
            ["value"] = new JsonArray(events.Select(e => (JsonNode)new JsonObject
            {
                ["id"] = (string)e["id"],
                ["subject"] = (string)e["subject"],
                ["isAllDay"] = (bool)e["isAllDay"],
                ["start"] = new JsonObject { ["dateTime"] = Time((string)e["start"]).ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = "UTC" },
                ["end"] = new JsonObject { ["dateTime"] = Time((string)e["end"]).ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = "UTC" },
                ["location"] = new JsonObject { ["displayName"] = (string)e["location"] },
                ["categories"] = e["categories"]?.DeepClone()
            }).ToArray())
        }.ToJsonString();
    }

    private static string Ews(XDocument soap, JsonNode data)
    {
        var view = soap.Descendants(Messages + "CalendarView").Single();
        var events = Overlapping(data["events"], Time((string)view.Attribute("StartDate")), Time((string)view.Attribute("EndDate")),
            MailboxEventTimes);
        string Utc(JsonNode time) => XmlConvert.ToString(Time((string)time), XmlDateTimeSerializationMode.Utc);
        var items = events.Select(e => new XElement(Types + "CalendarItem",
            new XElement(Types + "ItemId", new XAttribute("Id", (string)e["id"])),
            new XElement(Types + "Subject", (string)e["subject"]),
            new XElement(Types + "Categories", e["categories"]?.AsArray().Select(c => new XElement(Types + "String", (string)c))),
            new XElement(Types + "Start", Utc(e["start"])),
            new XElement(Types + "End", Utc(e["end"])),
            new XElement(Types + "IsAllDayEvent", (bool)e["isAllDay"] ? "true" : "false"),
            new XElement(Types + "Location", (string)e["location"])));
        // Always ResponseClass Success with NoError; Traversal, ItemShape and ParentFolderIds of
        // the request are ignored, whereas Exchange answers with an Error class for failures such
        // as an unknown folder.
        return new XElement(Soap + "Envelope", new XElement(Soap + "Body",
            new XElement(Messages + "FindItemResponse", new XElement(Messages + "ResponseMessages",
                new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(Messages + "ResponseCode", "NoError"),
                    new XElement(Messages + "RootFolder", new XElement(Types + "Items", items))))))).ToString();
    }

    private static string Google(string path, HttpListenerRequest request, JsonNode data)
    {
        var calendars = data["googleCalendars"].AsArray();
        // All calendars come in one page without a nextPageToken, and any pageToken of the request
        // is ignored.
        if (path == "users/me/calendarList")
            return new JsonObject
            {
                ["kind"] = "calendar#calendarList",
                ["items"] = new JsonArray(calendars.Select(c => (JsonNode)new JsonObject
                {
                    ["kind"] = "calendar#calendarListEntry",
                    ["id"] = (string)c["id"],
                    ["summary"] = (string)c["summary"],
                    ["backgroundColor"] = (string)c["backgroundColor"]
                }).ToArray())
            }.ToJsonString();
        var parts = path.Split('/');
        if (parts.Length != 3 || parts[0] != "calendars" || parts[2] != "events")
            return null;
        var calendar = calendars.FirstOrDefault(c => (string)c["id"] == Uri.UnescapeDataString(parts[1]));
        if (calendar == null)
            return null;
        DateTime EventTime(JsonNode time) => Time((string)time["dateTime"] ?? (string)time["date"]);
        // SingleEvents and pageToken are ignored: the stored events come back as they are, with
        // recurring events not expanded into instances as Google does, and never with a
        // nextPageToken.
        var events = Overlapping(calendar["events"], Time(request.QueryString["timeMin"]), Time(request.QueryString["timeMax"]),
            e => (EventTime(e["start"]), EventTime(e["end"])));
        return new JsonObject
        {
            ["kind"] = "calendar#events",
            ["summary"] = (string)calendar["summary"],
            ["items"] = new JsonArray(events.Select(e => e.DeepClone()).ToArray())
        }.ToJsonString();
    }
}
