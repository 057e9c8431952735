using System;
using System.Linq;
using Finkit.ManicTime.Common.Diagnostics;
using Finkit.ManicTime.Common.Localization;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        /// Creates the timeline (or takes the edited one), sets it from the page and the signed-in
        /// credentials, and adds or updates it in the wizard state. False, with Error set, when the
        /// connection check has not succeeded or saving fails.
        /// </summary>
        private bool SaveTimeline()
        {
            if (!IsAuthSuccess)
            {
                Error = new InvalidOperationException(Translation.Current["Wizard.ExchangeCalendar.ConnectionCheckNeeded"]);
                return false;
            }

            try
            {
                var timeline = State.EditedTimeline == null
                    ? (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName)
                    : (ExchangeCalendarTimeline)State.EditedTimeline;

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["TIMNAME_Exchange_Calendar"];
                timeline.UpdateInterval = TimeSpan.FromMinutes(int.Parse(UpdateInterval));
                timeline.Color = getColor();
                timeline.AccessToken = _credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
                timeline.SerializedTokenCache = _credentials.SerializedTokenCache?.Select(b => (int)b).ToArray();
                timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);
                return true;
            }
            catch (Exception exception)
            {
                Error = exception;
                return false;
            }
        }
    }
}
