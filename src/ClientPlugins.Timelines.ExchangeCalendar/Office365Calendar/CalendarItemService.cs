using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end in the given time zone, clipped to from..to; null when the item
        /// lies outside that range.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = ToTimeZone(item.Start, timeZone);
            var end = ToTimeZone(item.End, timeZone);
            if (end <= from || start >= to)
                return null;
            return new CalendarItemTimes(start > from ? start : from, end < to ? end : to);
        }

        private static DateTime ToTimeZone(DateTimeTimeZone time, TimeZoneInfo timeZone) =>
            TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
                TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone ?? "UTC"), timeZone);
    }
}
