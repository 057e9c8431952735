using System.Text;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Activities;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.DayStartShifting;
using static PluginTests.CalendarServerFixture;

namespace PluginTests;

public class ExchangeCalendarTests
{
    private static readonly DateTime Day = new(2026, 12, 18);

    /// <summary>
    /// The test day's events as Describe prints them, in the order the day-view loader returns
    /// them. The late review ends at midnight, and the offsite covers the whole day and is
    /// inactive.
    /// </summary>
    private static readonly string[] DayEvents =
    {
        "18 09:00-18 09:30 Skype: Standup [Room 1] (Invited: Team)",
        "18 23:00-19 00:00 Skype: Late review",
        "18 00:00-19 00:00 Skype: Offsite [Hall] (inactive)",
    };

    private readonly PluginLoader loader;

    public ExchangeCalendarTests()
    {
        EnsureStarted();
        loader = TestData.Load(TestData.NewFolder(), "ClientPlugins.Timelines.ExchangeCalendar");
    }

    /// <summary>
    /// Leaving every argument null gives a timeline with neither credentials nor a token. The
    /// password is stored as Base64 of its UTF-8 bytes. A token is set together with a far-off
    /// expiry and an empty token cache.
    /// </summary>
    private ExchangeCalendarTimeline NewTimeline(string account = null, string password = null, string accessToken = null)
    {
        var timeline = (ExchangeCalendarTimeline)loader.Registry.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
        if (account != null)
            timeline.Properties["Account"] = account;
        if (password != null)
            timeline.Properties["Password"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
        if (accessToken != null)
        {
            timeline.AccessToken = accessToken;
            timeline.ValidUntilUtc = "2099-01-01T00:00:00Z";
            timeline.SerializedTokenCache = Array.Empty<int>();
        }
        return timeline;
    }

    /// <summary>
    /// On the Graph route all of the day's events come back in a single group.
    /// </summary>
    [Fact]
    public void Office365DayViewGivesTheDaysEventsFromGraph()
    {
        var (events, error) = LoadDay(loader, NewTimeline(accessToken: "sample-graph-token"), Day);

        Assert.Null(error);
        Assert.Equal(DayEvents, Describe(events));
        Assert.Single(events.Select(e => e.Group).Distinct());
    }

    [Fact]
    public void StoredAccountDayViewGivesTheDaysEventsFromExchangeWebServices()
    {
        var (events, error) = LoadDay(loader, NewTimeline("user@example.com", "sample-password"), Day);

        Assert.Null(error);
        Assert.Equal(DayEvents, Describe(events));
    }

    /// <summary>
    /// Fetches from the day before through the test day by either route and expects the same list.
    /// Days run newest first, and within a day events ending latest come first.
    /// </summary>
    [Theory]
    [InlineData("account")]
    [InlineData("token")]
    public void FetcherGivesEachDayNewestDayFirstLatestEndFirst(string kind)
    {
        var timeline = kind == "account" ? NewTimeline("user@example.com", "sample-password") : NewTimeline(accessToken: "sample-graph-token");
        var fetcher = loader.Registry.ActivityFetchers[ExchangeCalendarLoaderPluginConstants.SourceTypeName];

        var activities = fetcher.Enumerate(timeline, Day.AddDays(-1).AsDay(), Day.AsDay(), null, default).ToList();

        // The holiday spans two days and is kept on its first day only.
        Assert.Equal(new[]
        {
            "18 23:00-19 00:00 Skype: Late review",
            "18 00:00-19 00:00 Skype: Offsite [Hall] (inactive)",
            "18 09:00-18 09:30 Skype: Standup [Room 1] (Invited: Team)",
            "17 00:00-18 00:00 Skype: Holiday (inactive)",
        }, Describe(activities));
    }

    [Fact]
    public void PluginRegistersItsTypesPageLoaderAndFetcher()
    {
        var registry = loader.Registry;
        const string name = ExchangeCalendarLoaderPluginConstants.SourceTypeName;

        Assert.Equal(@".\Assets\32.png", registry.SourceTypes[name].Icon32Path);
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "32.png")));
        Assert.True(registry.TimelineTypes[ExchangeCalendarLoaderPluginConstants.TimelineTypeName].AllowMultipleInstances);
        Assert.IsType<ExchangeCalendarDayViewLoader>(registry.DayViewLoaders[name]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(registry.ActivityFetchers[name]);
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(registry.AddTimelineViewModelFactories[name]());
        Assert.IsType<SingleGroupActivity>(registry.Create<Activity>(NewTimeline()));
    }

    /// <summary>
    /// Before any state is set, the page shows the default of 15. After OnViewLoaded with a
    /// timeline whose interval is 30 minutes, it shows 30, so the interval is shown in minutes.
    /// </summary>
    [Fact]
    public void EditPageShowsTheStoredIntervalInMinutesAsTheDefaultIs()
    {
        var page = (AddExchangeCalendarSourceTimelineViewModel)loader.Registry.AddTimelineViewModelFactories[ExchangeCalendarLoaderPluginConstants.SourceTypeName]();
        Assert.Equal("15", page.UpdateInterval);
        var timeline = NewTimeline();
        timeline.UpdateInterval = TimeSpan.FromMinutes(30);
        page.State = new TimelineEditorWizardState { EditedTimeline = timeline };

        page.OnViewLoaded(false);

        Assert.Equal("30", page.UpdateInterval);
    }

    /// <summary>
    /// With both an account and a wrong token the events still arrive, so the stored account is the
    /// one used. A wrong password or a wrong token gives no events and a 401 in the error. A
    /// timeline with neither reports the wrong configuration state. Each of these failures reaches
    /// the loader's error callback.
    /// </summary>
    [Fact]
    public void StoredCredentialsWinOverATokenAndBadConfigurationsEndInTheErrorCallback()
    {
        var both = NewTimeline("user@example.com", "sample-password", accessToken: "wrong-token");
        Assert.Equal(DayEvents, Describe(LoadDay(loader, both, Day).Events));

        var (events, error) = LoadDay(loader, NewTimeline("user@example.com", "wrong-password"), Day);
        Assert.Null(events);
        Assert.Contains("401", error.Message);

        Assert.Equal("The timeline is in the wrong configuration state.", LoadDay(loader, NewTimeline(), Day).Error.Message);
        Assert.Contains("401", LoadDay(loader, NewTimeline(accessToken: "wrong-token"), Day).Error.Message);
    }
}
