/*
 * Registers the Google Calendar timeline type with the host while the plugin is being constructed.
 * It supplies the type's service configurator, a translated display name and a factory that builds
 * each timeline as an activity timeline.
 */
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source type and the timeline type share the same name string.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string NameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(TimelineTypeCreator timelineTypeCreator, ITranslator translator)
    {
        timelineTypeCreator(
            TimelineTypeName,
            typeCreator =>
            {
                return typeCreator.CreateTimelineType(
                    name: TimelineTypeName,
                    configurator: new GoogleCalendarPluginServiceConfigurator(typeCreator.PluginContext),
                    displayName:
                    new TimelineType.PredefinedDisplayName(
                        displayName: translator.GetTranslation(NameKey)),
                    timelineCreator: timelineType => new GoogleCalendarTimeline(
                        timelineType,
                        TimelineTypeIds.Activity,
                        GoogleCalendarService.IconId,
                        timeline => timeline.TimelineType.GetDefaultDisplayName()));
            }); 
    }
}
