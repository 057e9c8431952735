/*
 * Registers the Exchange calendar integration with the host when the plugin is constructed, using
 * only constructor-injected services. It declares a timeline type that allows multiple instances,
 * plus factories for the timeline and for SingleGroupActivity entities. It also registers a source
 * type with its add-timeline wizard, day-view loader and activity fetcher. Timeline and source
 * registrations use the same name from ExchangeCalendarLoaderPluginConstants, and that shared key
 * links the pieces together.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Activities;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string NameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";


        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher
            )
        {
            
            // The display name is passed as a lambda, so the translation is looked up each time
            // the name is read rather than once here.
            var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(NameTranslationKey)).WithAllowMultipleInstances();
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each created timeline reuses the single timelineType built above and takes its
            // default display name from it.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "ManicTime.Plugin.ExchangeCalendar.PluginName", t => t.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            // Calls the injected factory on each request, so every add-timeline wizard gets its
            // view model from the container.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => createAddExchangeCalendarSourceTimelineViewModel());
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
            // The source type's name uses the PluginName key, while its description reuses
            // NameTranslationKey, the same key as the timeline type's name.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.PluginName") , 50)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path( @".\Assets\32.png")
                .WithGetDescription(() => translator.GetTranslation(NameTranslationKey)));

            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
        }
    }
}
