/*
 * Holds the single name that serves as both the source type key and the timeline type key when the
 * plugin registers itself.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{

    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }
}
