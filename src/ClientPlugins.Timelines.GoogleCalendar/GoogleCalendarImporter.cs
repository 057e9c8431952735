/*
 * Converts Google Calendar events for a timeline into activities for a requested window. GetEvents
 * waits on the calendar service, then turns each returned event group into one Group shared by all
 * of its activities. All-day events are kept only when they span the window, and timed events are
 * clipped to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService googleCalendarService;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        this.googleCalendarService = googleCalendarService;
        this.globalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity,
        string[] calendarIds, DateTime from, DateTime to)
    {
        // .Result blocks the caller until the service task finishes, and a failure surfaces as an
        // AggregateException. ToArray forces each group's lazy query to run here.
        return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(eventGroup => ToActivities(eventGroup, createGroup, createActivity, from, to))
            .ToArray();
    }

    private IEnumerable<Activity> ToActivities(CalendarEventGroup eventGroup, Func<Group> createGroup,
        Func<Activity> createActivity, DateTime from, DateTime to)
    {
        // The day start shift is read once per event group and is only used to compare all-day
        // events.
        DayStartShift dayStart = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();

        // Every activity built from this event group references this same Group instance.
        Group group = createGroup();
        group.SourceId = eventGroup.Id;
        group.Color = eventGroup.Color;
        group.DisplayName = eventGroup.Title;
        group.DisplayKey = group.DisplayName;

        return eventGroup.CalendarEvents
            .Where(calendarEvent => IsInRange(calendarEvent, dayStart, from, to))
            .Select(calendarEvent => ToActivity(calendarEvent, group, createActivity, from, to));
    }

    private static bool IsInRange(CalendarEvent calendarEvent, DayStartShift dayStart, DateTime from, DateTime to)
    {
        if (!calendarEvent.IsAllDay)
            return true;

        // An all-day event passes only when its start is on or before the start date of from and
        // its end is on or after the start date of to. Both dates are compared through the day
        // start shift.
        return calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() <= from.AsStartDate(dayStart)
               && calendarEvent.EndTime.DateTime.FromUnshiftedDateTime() >= to.AsStartDate(dayStart);
    }

    private static Activity ToActivity(CalendarEvent calendarEvent, Group group, Func<Activity> createActivity,
        DateTime from, DateTime to)
    {
        Activity activity = createActivity();
        // The group id and event id are joined with a looked-up separator, so the same event id
        // under two groups gives two distinct ids.
        activity.SourceId = $"{group.GroupId}{StringLookup.Lookup(26059)}{calendarEvent.Id}";
        // When a location is present, it is appended between two looked-up strings.
        activity.DisplayName = calendarEvent.Summary + (!string.IsNullOrEmpty(calendarEvent.Location)
            ? StringLookup.Lookup(26199) + calendarEvent.Location + StringLookup.Lookup(26202)
            : "");

        string description = calendarEvent.Description;
        activity.DetailsDescription =
            ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, description);
        activity.TooltipDescription =
            ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, description);
        activity.Group = group;

        // An all-day event fills the whole requested window and is marked inactive.
        if (calendarEvent.IsAllDay)
        {
            activity.StartTime = from;
            activity.EndTime = to;
            activity.IsActive = false;
        }
        else
        {
            // A timed event is clipped to the window: an event from 08:00 to 10:00, with from at
            // 09:00 and to at 17:00, gives 09:00 to 10:00.
            activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
            activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
        }

        return activity;
    }
}
