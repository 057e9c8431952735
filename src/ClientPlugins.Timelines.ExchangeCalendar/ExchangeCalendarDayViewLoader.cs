using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Loads calendar events for the day view on a background work item and reports each timeline
    /// separately through the callback.
    /// </summary>
    public class ExchangeCalendarDayViewLoader: IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// The result is limited to fromLocalTime..toLocalTime. The timestamp values in the
        /// dictionary are never read.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                var reported = new HashSet<Timeline>();
                try
                {
                    // The keys are copied into a list so the loop does not enumerate the caller's
                    // dictionary directly.
                    var timelines = new List<Timeline>(timelinesWithTimestamps.Keys);
                    // The settings file is read once for all timelines of this load.
                    var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                    foreach (var timeline in timelines)
                    {
                        Func<Group> groupFactory = () => _timelineEntityFactory.Create<Group>(timeline);
                        Func<Activity> activityFactory = () => _timelineEntityFactory.Create<Activity>(timeline);
                        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
                        if (exchangeTimeline.AccessToken != null)
                            _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

                        // GetEvents returns an array, so the remote fetch happens here, inside the
                        // try, and a failure is caught below and not thrown later when the result is read.
                        var activities = ExchangeCalendarImporter.GetEvents(
                            exchangeTimeline,
                            groupFactory, activityFactory,
                            fromLocalTime, toLocalTime,
                            _office365CalenderService,
                            _ipe.Decrypt,
                            dayStartShift);

                        var result = new DayViewLoadResult(activities, new Folder[0], null);

                        // onLoadComplete runs once per timeline on the worker thread, each time
                        // with a dictionary holding just that timeline.
                        reported.Add(timeline);
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult>()
                        {
                            { timeline, result }
                        }, null);
                    }
                }
                catch (Exception ex)
                {
                    // On any failure the timelines not yet reported get a null result along with
                    // the exception; those already reported keep their results.
                    onLoadComplete(timelinesWithTimestamps.Keys.Where(t => !reported.Contains(t)).ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
