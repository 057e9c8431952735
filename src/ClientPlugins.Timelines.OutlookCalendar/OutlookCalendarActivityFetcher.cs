/*
 * Produces Outlook calendar activities for a range of day numbers, newest day first. Each day's
 * window comes from the configured day start shift, and OutlookCalendarImporter fetches that
 * window. The day's events are then sorted by end time, latest first. As an iterator, Enumerate
 * does no work until it is enumerated, and each day is queried only when the caller asks for more
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;
    
    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
    }
    
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // Read once per enumeration, so every day in the loop uses the same shift even if settings
        // change part way.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // Walks backwards, so startDate 10 and endDate 12 query day 12, then 11, then 10; if
        // startDate is greater than endDate, nothing is yielded.
        for (var day = endDate; day >= startDate; day--)
        {
            // A timeline that is not an OutlookCalendarTimeline throws InvalidCastException on the
            // first step of enumeration, not when Enumerate is called.
            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

            // The factory lambdas let the importer create groups and activities bound to this
            // timeline only when it needs them.
            var outlookCalendarEvents = OutlookCalendarImporter.GetEvents(
                outlookCalendarTimeline.OutlookCalendars,
                outlookCalendarTimeline.UseCategories,
                () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                day.AsStartDateTime(dayStartShift),
                day.AsEndDateTime(dayStartShift),
                dayStartShift);

            // Sorting by descending end time within a day matches the reverse day order of the
            // outer loop.
            foreach (var activity in outlookCalendarEvents.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
