/*
 * Timeline for the Exchange calendar plugin that exposes its settings as typed properties backed
 * by the base class's Properties dictionary, keyed by names from Constants. Each getter reads
 * through GetPropertyValueOrDefault, and each setter writes the dictionary entry directly,
 * overwriting any earlier value. The importer takes the token path whenever AccessToken is
 * non-null. It reads the legacy account and password from Properties by literal key rather than
 * through members here.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline: Timeline
    {
        #region Legacy Api

        public int Color
        {
            get => GetPropertyValueOrDefault<int>(Constants.Color);
            set => this.Properties[Constants.Color] = value;
        }

        #endregion

        #region Modern Api

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(Constants.AccessToken);
            set => this.Properties[Constants.AccessToken] = value;
        }

        /// <summary>
        /// The token cache is stored as an int array, with its format name kept separately in
        /// SerializedTokenCacheFormat.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(Constants.SerializedTokenCache);
            set => this.Properties[Constants.SerializedTokenCache] = value;
        }

        /// <summary>
        /// Expiry is kept as a string rather than a DateTime, so readers must parse it themselves.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>(Constants.ValidUntilUtc);
            set => this.Properties[Constants.ValidUntilUtc] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>(Constants.SerializedTokenCacheFormat);
            set => this.Properties[Constants.SerializedTokenCacheFormat] = value;
        }

        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>(Constants.ExchangeCalendarId);
            set => Properties[Constants.ExchangeCalendarId] = value;
        }

        #endregion

        /// <summary>
        /// Adds nothing to the base constructor; the plugin's factory supplies all four arguments.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
