/*
 * Builds an Exchange Web Services FindItem SOAP request for the calendar folder's items between
 * two times, posts it with basic credentials and maps each CalendarItem element of the answer to a
 * CalendarItemType. The call is synchronous: it blocks on the send and reads the whole answer
 * before returning. A non-success HTTP status, or a FindItemResponseMessage whose ResponseClass is
 * not Success, throws instead of returning items.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>Reads calendar items through Exchange Web Services, at EWS_URL when that is set.</summary>
    public static class ExchangeCalendarService
    {
        /// <summary>
        /// One client is shared by all calls, so connections are reused across imports.
        /// </summary>
        private static readonly HttpClient HttpClient = new();
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

        /// <summary>
        /// Read on every call, so a change to the variable takes effect on the next request.
        /// </summary>
        private static string Url => Environment.GetEnvironmentVariable("EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx";

        /// <summary>FindItem with a CalendarView on the account's calendar, with basic credentials.</summary>
        public static IEnumerable<CalendarItemType> GetCalendarItems(string account, string password, DateTime from, DateTime to)
        {
            // A CalendarView makes the server return single occurrences of recurring items within
            // the range. Both bounds are sent as UTC: a Local or Unspecified DateTime is taken as
            // local time and converted, while a Utc one is kept as it is.
            var findItem = new XElement(Messages + "FindItem", new XAttribute("Traversal", "Shallow"),
                new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", "AllProperties")),
                new XElement(Messages + "CalendarView",
                    new XAttribute("StartDate", XmlConvert.ToString(from.ToUniversalTime(), XmlDateTimeSerializationMode.Utc)),
                    new XAttribute("EndDate", XmlConvert.ToString(to.ToUniversalTime(), XmlDateTimeSerializationMode.Utc))),
                new XElement(Messages + "ParentFolderIds", new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", "calendar"))));
            // The m and t prefixes are declared once on the envelope, so the elements inside are
            // written with these short prefixes.
            var envelope = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "m", Messages), new XAttribute(XNamespace.Xmlns + "t", Types),
                new XElement(Soap + "Body", findItem)));

            using var request = new HttpRequestMessage(HttpMethod.Post, Url) { Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml") };
            // The Basic value is base64 of the UTF-8 text "account:password".
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(account + ":" + password)));
            using var response = HttpClient.Send(request);
            response.EnsureSuccessStatusCode();
            var answer = XDocument.Load(response.Content.ReadAsStream());

            // Single throws when the answer holds no FindItemResponseMessage or more than one.
            var message = answer.Descendants(Messages + "FindItemResponseMessage").Single();
            if ((string)message.Attribute("ResponseClass") != "Success")
                throw new InvalidOperationException((string)message.Element(Messages + "MessageText"));
            // ToList runs the mapping now, so a malformed item throws inside this call. A missing
            // Start or End throws in XmlConvert; Kind is Utc. A missing ItemId gives a null Id,
            // missing Categories give null rather than an empty array, and a missing IsAllDayEvent
            // gives false.
            return message.Descendants(Types + "CalendarItem").Select(item => new CalendarItemType
            {
                ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                Subject = (string)item.Element(Types + "Subject"),
                Location = (string)item.Element(Types + "Location"),
                Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray(),
                Start = XmlConvert.ToDateTime((string)item.Element(Types + "Start"), XmlDateTimeSerializationMode.Utc),
                End = XmlConvert.ToDateTime((string)item.Element(Types + "End"), XmlDateTimeSerializationMode.Utc),
                IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false
            }).ToList();
        }
    }
}
