using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	[Plugin]
	public class OutlookCalendarPlugin
	{
		private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
		/// <summary>
		/// Source and timeline type share one string; code matching on either must use these
		/// constants.
		/// </summary>
		public const string SourceTypeName = "ManicTime/OutlookCalendar";
		public const string TimelineTypeName = "ManicTime/OutlookCalendar";
	}
}
