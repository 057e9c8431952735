/*
 * Turns calendar entries for a date range into activities for an Exchange calendar timeline,
 * drawing on one of two sources. The public GetEvents picks the source from the timeline's stored
 * properties. A stored password and account lead to the legacy web-service call. Otherwise an
 * access token leads to Office365CalendarService, which also supplies the mailbox time zone. Both
 * fetches widen the range by a day on each side, and the two private overloads then filter, label
 * and clip the items into activities under one group created per call.
 */
using Exchange365WS;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using System.Collections.Generic;
using System.Linq;
using System;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.DayStartShifting;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// The credential checks run in order: a stored Password without an Account falls through
        /// to the token check, and a timeline with neither reaches the exception at the end.
        /// </summary>
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            CalendarItem[] calendarItems;
            Office365TimeZone timeZone;
            if (timeline.Properties.TryGetValue("Password", out var passwordEncrypted))
            {
                if (timeline.Properties.TryGetValue("Account", out var account))
                {
                    // Asks for one extra day before and after the range so that events overlapping
                    // its edges are still returned; the overloads decide what to keep.
                    var calendarItemResponseItem = ExchangeCalendarService.GetCalendarItems(
                        (string)account,
                        decryptPassword((string)passwordEncrypted),
                        from.AddDays(-1),
                        to.AddDays(1));

                    return GetEvents(
                        getNewActivity,
                        getNewGroup,
                        calendarItemResponseItem.ToArray(),
                        from,
                        to, 
                        dayStartShift);
                }
            }
            // Any non-null token selects this path; its expiry is not checked here.
            if (timeline.AccessToken != null)
            {
                // Both async calls are waited on with Result, so this method blocks until each
                // finishes, and a failure in either surfaces here.
                calendarItems = office365CalenderService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;
                timeZone = office365CalenderService.GetTimezoneSetting(timeline).Result;
                return GetEvents(
                    getNewActivity,
                    getNewGroup,
                    calendarItems,
                    from,
                    to,
                    dayStartShift,
                    timeZone);
            }
            throw new Exception("The timeline is in the wrong configuration state.");
        }

        /// <summary>
        /// Converts items from the token path. The mailbox time-zone id is resolved through
        /// TimeZoneInfo before any item is read, and FindSystemTimeZoneById throws
        /// TimeZoneNotFoundException if this machine does not know that id.
        /// </summary>
        private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItem[] calendarItemResponseItems, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone owaTimeZone)
        {
            var fetchedActivityList = new List<Activity>();

            // One group is made per call, even when no item survives, and every returned activity
            // points at it.
            var group = getNewGroup();
            group.DisplayName = group.DisplayKey = "Skype";
            group.SourceId = "Skype"; 
            group.Color = ColorHelper.RgbValuesToColor(163, 73, 164);

            var localTimezone = System.TimeZoneInfo.FindSystemTimeZoneById(owaTimeZone.TimeZone);
            foreach (var calendarItem in calendarItemResponseItems)
            {

                // An all-day item is kept only when its start equals the shifted from. Any all-day
                // item starting at another time is dropped, including one on the extra day fetched
                // before the range.
                if (
                    calendarItem.IsAllDay && calendarItem.Start.DateTime != from.GetShiftedTime(dayStartShift)) continue;

                var startEndOwa = CalendarItemService.GetTimes(
                    calendarItem,
                    localTimezone,
                    from.GetShiftedTime(dayStartShift),
                    to.GetShiftedTime(dayStartShift)
                );

                // GetTimes returns null for a timed item it leaves out. All-day items skip this
                // check because their times come from the range instead.
                if (!calendarItem.IsAllDay && startEndOwa == null) continue;

                var activity = getNewActivity();
                activity.SourceId = calendarItem.Id;

                var eventSubject = calendarItem.Subject;
                // Yields a leading space and brackets, so location Room 1 gives " [Room 1]". A
                // null or empty location gives an empty string.
                var location = $"{(string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "" : $" [{calendarItem.Location.DisplayName}]")}";
                // Categories are shown under the label "Invited".
                var invitedAttendees = calendarItem.Categories is not null && calendarItem.Categories.Count > 0 ? $" (Invited: {string.Join(", ", calendarItem.Categories)})" : "";
                // With subject Standup, location Room 1 and categories A and B, the name is
                // "Standup [Room 1] (Invited: A, B)". A null subject adds nothing, because string
                // concatenation treats null as empty.
                activity.DisplayName = eventSubject + location + invitedAttendees;

                activity.DetailsDescription =
                    ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, eventSubject);
                activity.Group = group;
                activity.TooltipDescription =
                    ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName,
                        eventSubject);

                

                // All-day items span the whole unshifted requested range and are marked inactive.
                // Their startEndOwa value is never read, so it may be null.
                if (calendarItem.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = startEndOwa.StartTime;
                    activity.EndTime = startEndOwa.EndTime;
                }
                fetchedActivityList.Add(activity);
            }

            return fetchedActivityList.ToArray();
        }

        /// <summary>
        /// Converts items from the legacy web service. It takes no time-zone argument: item times
        /// are turned into this machine's local time with ToLocalTime, and timed events are clipped
        /// here rather than by CalendarItemService.
        /// </summary>
        private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItemResponseItems, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
                var fetchedActivityList = new List<Activity>();

                var group = getNewGroup();
                group.DisplayName = group.DisplayKey = "Skype";
                group.SourceId = "Skype"; 
                group.Color = ColorHelper.RgbValuesToColor(163, 73, 164);

                foreach (var calendarItemResponseItem in calendarItemResponseItems)
                {
                    // Uses the same all-day filter as the token path, but compares against the
                    // item's start converted to local time.
                    if (calendarItemResponseItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) !=
                        calendarItemResponseItem.Start.ToLocalTime()) continue;

                    var activity = getNewActivity();
                    activity.SourceId = calendarItemResponseItem.ItemId.Id;

                    var eventSubject = calendarItemResponseItem.Subject;
                    var location = $"{(string.IsNullOrEmpty(calendarItemResponseItem.Location) ? "" : $" [{calendarItemResponseItem.Location}]")}";
                    var invitedAttendees = calendarItemResponseItem.Categories is null || calendarItemResponseItem.Categories.Length == 0 ? "" : $" (Invited: {string.Join(", ", calendarItemResponseItem.Categories)})";
                    activity.DisplayName = eventSubject + location + invitedAttendees;

                    activity.DetailsDescription =
                        ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, eventSubject);
                    activity.Group = group;
                    activity.TooltipDescription =
                        ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName,
                            eventSubject);

                    if (!calendarItemResponseItem.IsAllDayEvent)
                    {
                        // Clips a timed event to the range. For example, 08:00–10:00 viewed from
                        // 09:00 becomes 09:00–10:00. An event wholly outside the range is dropped,
                        // as the token path drops it.
                        if (calendarItemResponseItem.End.ToLocalTime() <= from || calendarItemResponseItem.Start.ToLocalTime() >= to)
                            continue;
                        // A start equal to from keeps from; only a strictly later start keeps the
                        // item's own local start. The end is chosen the same way against to.
                        activity.StartTime = from.CompareTo(calendarItemResponseItem.Start.ToLocalTime()) >= 0
                            ? from
                            : calendarItemResponseItem.Start.ToLocalTime();
                        activity.EndTime = to.CompareTo(calendarItemResponseItem.End.ToLocalTime()) <= 0
                            ? to
                            : calendarItemResponseItem.End.ToLocalTime();
                    }
                    else
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }

                    fetchedActivityList.Add(activity);
                }

                return fetchedActivityList.ToArray();
        }
    }
}
