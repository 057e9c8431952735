/*
 * Loads Outlook calendar events for the day view on a background work item and reports each
 * timeline through its own onLoadComplete call. Each call carries a single-entry dictionary. A
 * failure for one timeline is logged and reported as a null result with the exception, and the
 * remaining timelines still load. If an exception escapes the per-timeline handling, the outer
 * catch reports every timeline as null with that exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns at once; onLoadComplete runs on the worker thread, once per timeline, and
        /// possibly again from the outer catch.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // The cast sits inside the per-timeline try, so a timeline of another
                            // type is reported as a failure instead of stopping the loop.
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                            // The day start shift is read fresh for each timeline, and the result
                            // pairs the events with an empty folder array.
                            onLoadComplete(new[] {timeline}.ToDictionary(a => a, a => new DayViewLoadResult(
                                    OutlookCalendarImporter.GetEvents(
                                        outlookCalendarTimeline.OutlookCalendars,
                                        outlookCalendarTimeline.UseCategories,
                                        () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                        () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                        fromLocalTime,
                                        toLocalTime, 
                                        _globalAppSettings.GetSnapshot().GetDayStartShift()),
                                    new Folder[0],
                                    null)),
                            null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            // A null result together with the exception marks only this timeline
                            // as failed; the loop moves on to the next key.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // Reached if, for example, onLoadComplete throws inside the inner catch; all
                    // keys are reported again, so already completed timelines can be reported
                    // twice.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
