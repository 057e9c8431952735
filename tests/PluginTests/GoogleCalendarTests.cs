using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using ManicTime.GoogleCalendar;
using static PluginTests.CalendarServerFixture;

namespace PluginTests;

public class GoogleCalendarTests
{
    private static readonly DateTime Day = new(2026, 12, 18);
    private const string UserId = "test-user";

    /// <summary>
    /// The test day's events from the work and home calendars as Describe prints them. The
    /// conference covers the whole day and is inactive.
    /// </summary>
    private static readonly string[] DayEvents =
    {
        "18 10:00-18 11:00 Work: PlanningRoom 2",
        "18 00:00-19 00:00 Work: Conference (inactive)",
        "18 22:00-19 00:00 Home: Night shift",
    };

    private readonly PluginLoader loader;
    private readonly string contentDir;

    public GoogleCalendarTests()
    {
        EnsureStarted();
        var dataDir = TestData.NewFolder();
        // A stored sign-in, as the page's sign-in leaves it in the plug-in's content folder.
        contentDir = Path.Combine(dataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar");
        Directory.CreateDirectory(contentDir);
        // The file name follows the Google API library's file data store naming for a token: the
        // type's full name, a dash, then the user key. An expires_in of 3,153,600,000 seconds, a
        // hundred 365-day years, keeps the token from counting as expired.
        File.WriteAllText(Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + UserId),
            "{\"access_token\":\"sample-google-token\",\"token_type\":\"Bearer\",\"expires_in\":3153600000,\"refresh_token\":\"r\",\"IssuedUtc\":\"2026-01-01T00:00:00Z\"}");
        loader = TestData.Load(dataDir, "ClientPlugins.Timelines.GoogleCalendar");
    }

    /// <summary>
    /// Passing no calendars leaves CalendarsToShow null rather than an empty array.
    /// </summary>
    private GoogleCalendarTimeline NewTimeline(params string[] calendars)
    {
        var timeline = (GoogleCalendarTimeline)loader.Registry.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);
        timeline.TimelineKey = UserId;
        timeline.CalendarsToShow = calendars.Length == 0 ? null : calendars;
        return timeline;
    }

    /// <summary>
    /// Two chosen calendars give two distinct groups.
    /// </summary>
    [Fact]
    public void DayViewGivesTheChosenCalendarsEventsOneGroupEach()
    {
        var (events, error) = LoadDay(loader, NewTimeline("work", "home"), Day);

        Assert.Null(error);
        Assert.Equal(DayEvents, Describe(events));
        Assert.Equal(0x4986e7, events[0].Group.Color);
        Assert.Equal(2, events.Select(e => e.Group).Distinct().Count());
    }

    /// <summary>
    /// Covers the day before and the test day. Days run newest first, and within each day events go
    /// from latest end to earliest. The conference shows on both days.
    /// </summary>
    [Fact]
    public void FetcherGivesEachDayNewestDayFirst()
    {
        var fetcher = loader.Registry.ActivityFetchers[GoogleCalendarPlugin.SourceTypeName];

        var activities = fetcher.Enumerate(NewTimeline("work", "home"), Day.AddDays(-1).AsDay(), Day.AsDay(), null, default);

        Assert.Equal(new[]
        {
            "18 00:00-19 00:00 Work: Conference (inactive)",
            "18 22:00-19 00:00 Home: Night shift",
            "18 10:00-18 11:00 Work: PlanningRoom 2",
            "17 00:00-18 00:00 Work: Conference (inactive)",
            "17 16:00-17 17:00 Home: Dentist",
        }, Describe(activities));
    }

    /// <summary>
    /// The service comes from the loader's services, so it reads the token file written in the
    /// constructor for the test user.
    /// </summary>
    [Fact]
    public async Task PageServiceCallsUseTheStoredSignInAndListTheCalendars()
    {
        var service = (GoogleCalendarService)loader.Services.GetService(typeof(GoogleCalendarService));

        var credential = await service.GetCredentialsAsync(UserId, CancellationToken.None);
        var calendars = await service.GetCalendarList(UserId);

        Assert.Equal("sample-google-token", credential.Token.AccessToken);
        Assert.Equal(new[] { ("work", "Work"), ("home", "Home") }, calendars.Select(c => (c.Id, c.Name)));
    }

    [Fact]
    public void EditPageWithARevokedSignInShowsTheErrorInsteadOfThrowing()
    {
        // A stored sign-in whose access the server no longer takes, with no refresh token.
        File.WriteAllText(Path.Combine(contentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-revoked"),
            "{\"access_token\":\"revoked\",\"token_type\":\"Bearer\",\"expires_in\":3153600000,\"IssuedUtc\":\"2026-01-01T00:00:00Z\"}");
        var timeline = NewTimeline("work");
        timeline.TimelineKey = "revoked";
        var page = (AddGoogleCalendarTimelineViewModel)loader.Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.SourceTypeName]();
        page.State = new TimelineEditorWizardState { EditedTimeline = timeline };

        page.OnViewLoaded(false);

        // The error may arrive after OnViewLoaded returns, so the test spins for up to 30 seconds
        // waiting for it.
        Assert.True(SpinWait.SpinUntil(() => page.Error != null, TimeSpan.FromSeconds(30)));
        // The page keeps the GoogleApiException itself, with status 401 Unauthorized, and sets
        // neither success nor a calendar list.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, Assert.IsType<Google.GoogleApiException>(page.Error).HttpStatusCode);
        Assert.False(page.ConnectionSuccessful);
        Assert.Null(page.CalendarList);
    }

    /// <summary>
    /// For this plug-in the timeline type name is also the key for the source types, day-view
    /// loaders, fetchers and page factories.
    /// </summary>
    [Fact]
    public void TimelineTypeCreatorGivesTheHostTheConfiguratorsLoaderFetcherAndPage()
    {
        var registry = loader.Registry;
        const string name = GoogleCalendarPlugin.TimelineTypeName;

        Assert.Contains(name, registry.TimelineTypes.Keys);
        Assert.Contains(name, registry.SourceTypes.Keys);
        Assert.IsType<GoogleCalendarDayViewLoader>(registry.DayViewLoaders[name]);
        Assert.IsType<GoogleCalendarActivityFetcher>(registry.ActivityFetchers[name]);
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(registry.AddTimelineViewModelFactories[name]());
        Assert.IsType<GoogleCalendarTimeline>(registry.Create(name, GoogleCalendarPlugin.SourceTypeName));
    }

    /// <summary>
    /// An empty calendar selection gives an empty event list, not an error.
    /// </summary>
    [Fact]
    public void AMissingSelectionGivesNoEventsAndAFailingTimelineDoesNotStopAGoodOne()
    {
        Assert.Empty(LoadDay(loader, NewTimeline(), Day).Events);

        // Both timelines go to one BeginLoad call. The countdown of two needs two callbacks, and
        // each callback stores its error against every timeline in its results, so the checks show
        // that the failing timeline's error doesn't reach the good one.
        var good = NewTimeline("work", "home");
        var failing = NewTimeline("no-such-calendar");
        var results = new Dictionary<Timeline, (DayViewLoadResult Result, Exception Error)>();
        var done = new CountdownEvent(2);
        loader.Registry.DayViewLoaders[GoogleCalendarPlugin.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { { failing, null }, { good, null } }, Day, Day.AddDays(1), (result, error) =>
        {
            foreach (var (timeline, value) in result)
                results[timeline] = (value, error);
            done.Signal();
        });

        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.Null(results[failing].Result);
        Assert.NotNull(results[failing].Error);
        Assert.Equal(DayEvents, Describe(results[good].Result.Events));
    }
}
