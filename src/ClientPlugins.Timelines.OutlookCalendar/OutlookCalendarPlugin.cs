/*
 * Registers the Outlook calendar timeline type and its source type with the host when the plugin
 * class is constructed. It wires up a timeline factory, the add-timeline page, the day view loader
 * and the activity fetcher. Display names are read through the translator inside lambdas, so the
 * lookup happens each time a name is needed rather than once at registration.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	[Plugin]
	public class OutlookCalendarPlugin
	{
		private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";
		/// <summary>
		/// The source type and the timeline type use the same string, so each registry keys its
		/// entries under one name.
		/// </summary>
		public const string SourceTypeName = "ManicTime/OutlookCalendar";
		public const string TimelineTypeName = "ManicTime/OutlookCalendar";

		/// <summary>
		/// Registers the timeline type, its factory, the add-timeline page, the day view loader, the
		/// source type and the activity fetcher, all under the same type names.
		/// </summary>
		public OutlookCalendarPlugin(
			ITranslator translator,
			ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			PluginContext pluginContext,
			OutlookCalendarDayViewLoader loader,
			Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
			OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
		{
			// Allowing multiple instances lets a user add more than one Outlook calendar timeline.
			var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameTranslationKey)).WithAllowMultipleInstances();
			timelineTypeRegistry.RegisterTimeline(timelineType);
			// Each new timeline gets the translation key as its generic type name, and its default
			// display name comes from the timeline type.
			timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, NameTranslationKey, t => t.TimelineType.GetDefaultDisplayName()));

			// The lambda calls the injected factory on every request, so no view model instance is
			// reused across requests.
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, () => createAddOutlookCalendarSourceTimelineViewModel());
			sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
			sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey), 50)
				.WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
				.WithGetDescription(() => translator.GetTranslation(NameTranslationKey)));
			sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
		}
	}
}
