/*
 * Tests the Outlook calendar plug-in without Outlook. It checks the plug-in's registrations with
 * the loader, the day-view load failing into the error callback, and how OutlookGroups turns a
 * category string into a group.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Groups;
using static PluginTests.CalendarServerFixture;

namespace PluginTests;

public class OutlookCalendarTests
{
    [Fact]
    public void PluginRegistersItsTypesPageLoaderAndFetcherAndAStoredTimelineReachesTheLoader()
    {
        using var loader = TestData.Load(TestData.NewFolder(), "ClientPlugins.Timelines.OutlookCalendar");
        var registry = loader.Registry;
        const string name = OutlookCalendarPlugin.SourceTypeName;

        Assert.Equal(WebTopics.HelpAddOutlookTimeline, registry.SourceTypes[name].HelpTopic);
        Assert.Contains(OutlookCalendarPlugin.TimelineTypeName, registry.TimelineTypes.Keys);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[name]);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[name]());
        var timeline = Assert.IsType<OutlookCalendarTimeline>(registry.Create(OutlookCalendarPlugin.TimelineTypeName, name));
        timeline.OutlookCalendars.Add(new OutlookCalendar { Name = "Calendar" });

        // There is no COM here: the loader's call ends in its error callback.
        var (events, error) = LoadDay(loader, timeline, new DateTime(2026, 12, 18));
        Assert.Null(events);
        Assert.NotNull(error);
    }

    /// <summary>
    /// Asking for a group before a default is set throws. Categories are split on semicolons and
    /// trimmed, and only the first one is tried. An unknown first category, an empty string or null
    /// all fall back to the default group. Setting a new default leaves the old one out of the
    /// collection, so its name then falls through to the new default.
    /// </summary>
    [Fact]
    public void GroupsPickTheFirstCategoryElseTheCurrentCalendarsGroup()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Work" }, new Group { DisplayName = "Travel" } };
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(calendar);
        Assert.Equal("Work", groups.GetGroup(" Work ; Travel").DisplayName);
        Assert.Same(calendar, groups.GetGroup("Unknown; Work"));
        Assert.Same(calendar, groups.GetGroup(""));
        Assert.Same(calendar, groups.GetGroup(null));

        var second = new Group { DisplayName = "Second calendar" };
        groups.SetDefaultGroup(second);
        Assert.Same(second, groups.GetGroup("Calendar"));
        Assert.DoesNotContain(calendar, groups);
    }
}
