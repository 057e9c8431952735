/*
 * Supplies Google Calendar events as activities for a timeline, newest first. Enumerate walks the
 * day numbers backwards, asks GoogleCalendarImporter for each day's events within that day's
 * shifted bounds, sorts them by end time descending and yields them lazily, so the importer is
 * only called as the caller keeps enumerating.
 */
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // Read once per enumeration, so every day in the range uses the same day start shift when
        // turning a day number into its start and end moments.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        for (var current = endDate; current >= startDate; current--)
        {
            // The timeline must be a GoogleCalendarTimeline or the cast throws; the factory
            // lambdas let the importer create groups and activities tied to this timeline. If
            // startDate exceeds endDate, nothing is yielded.
            foreach (var e in _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,
                        () => _timelineEntityFactory.Create<Group>(timeline),
                        () => _timelineEntityFactory.Create<Activity>(timeline),
                        ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                        current.AsStartDateTime(dayStartShift),
                        current.AsEndDateTime(dayStartShift)).OrderByDescending(a => a.EndTime))
            {
                yield return e;
            }

        }
    }
}
