/*
 * Loads Google Calendar events for the day view from a queued work item. BeginLoad visits each
 * requested timeline, fetches its events for the given local time span and reports that timeline
 * through its own onLoadComplete call, so the callback can run several times per load.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object?> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult?>, Exception?> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem (() =>
            {
                try
                {
                    // Only the keys are read; the timestamp values are ignored.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // The dictionary has a single entry for this timeline, and its result
                            // holds only the events, with no folders and no load state.
                            onLoadComplete(new [] {timeline}.ToDictionary(a => a, _ => (DayViewLoadResult?) new DayViewLoadResult
                            (
                                events: _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,
                                        () => _timelineEntityFactory.Create<Group>(timeline),
                                        () => _timelineEntityFactory.Create<Activity>(timeline),
                                        ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                                        fromLocalTime,
                                        toLocalTime),
                                focusedDayFolders: new Folder[0],
                                loadStateData: null
                            )), null);
                        }
                        catch (Exception e)
                        {
                            // A failure on one timeline is reported as a null result with its
                            // exception, and the loop goes on to the next timeline.
                            onLoadComplete(new [] {timeline}.ToDictionary(a => a, _ => (DayViewLoadResult?)null), e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Reached only when something outside the per-timeline handling throws, such
                    // as the callback inside the inner catch; every requested timeline is then
                    // reported as null with that exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult?)null), e);
                }
            });
        }
    }
}
