/*
 * Lazily yields a timeline's calendar activities from an Office 365 calendar service, one day at a
 * time. Enumerate casts the timeline to ExchangeCalendarTimeline and, if the timeline has an
 * access token, sets global credentials from it. It then reads the day start shift once and asks
 * ExchangeCalendarImporter.GetEvents for each day's shifted window. Factories bound to the
 * timeline create the groups and activities, and each day's events come out newest end time first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;
        public ExchangeCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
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
        /// Days are walked from endDate down to startDate, each fetched for its own day; query and
        /// defaultNodeBehavior are ignored.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Both lambdas capture timeline, so every group and activity the importer creates
            // belongs to the timeline being enumerated.
            Func<Group> groupFactory = () => _timelineEntityFactory.Create<Group>(timeline);
            Func<Activity> activityFactory = () => _timelineEntityFactory.Create<Activity>(timeline);
            // Any other timeline type makes this cast throw InvalidCastException.
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeTimeline.AccessToken != null)
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
            // Read once per enumeration, so every day in this run uses the same shift even if
            // settings change while it runs.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Because this method is an iterator, nothing is fetched until enumeration starts, and
            // OrderByDescending reads every event of a day before its first one is yielded.
            for (var day = endDate; day >= startDate; day--)
            {
                // With startDate 5 and endDate 7 the days fetched are 7, 6, 5; if startDate
                // exceeds endDate nothing is fetched. Decrypt is passed as a delegate, so the
                // importer calls it when it needs to.
                foreach (var activity in ExchangeCalendarImporter.GetEvents(exchangeTimeline,
                    groupFactory, activityFactory,
                    day.AsStartDateTime(dayStartShift), day.AsEndDateTime(dayStartShift),
                    _office365CalenderService, _ipe.Decrypt, dayStartShift).OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
