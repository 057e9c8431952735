/*
 * Adds two settings to a Timeline: a group color and a list of calendars to show. Each is written
 * through the base Properties indexer and read back with GetPropertyValueOrDefault, using keys
 * that StringLookup resolves on every access.
 */
using System.Linq;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>(StringLookup.Lookup(26108));
            set => Properties[StringLookup.Lookup(26134)] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>(StringLookup.Lookup(26141));
            set => Properties[StringLookup.Lookup(26605)] = value;
        }

        /// <summary>
        /// Passes all arguments unchanged to the base Timeline constructor.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            System.Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
            getDefaultDisplayName)
        {
        }
    }
}
