/*
 * Shapes that DataAccessApi binds Graph's event and mailbox-settings JSON to with case-insensitive
 * names.
 */
namespace ManicTime.Office365Calendar.Models
{
    /// <summary>An event of Microsoft Graph's calendar view.</summary>
    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        /// <summary>
        /// Typed as object, each category deserializes to a JsonElement.
        /// </summary>
        public IList<object> Categories { get; set; }
    }

    public class DateTimeTimeZone
    {
        /// <summary>
        /// The wall-clock time in TimeZone; CalendarItemService treats its Kind as Unspecified.
        /// </summary>
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    /// <summary>The time zone of the mailbox settings.</summary>
    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }
}
