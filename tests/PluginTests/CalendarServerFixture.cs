using System.Net;
using System.Net.Sockets;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace PluginTests;

/// <summary>
/// The calendar servers stand-in, started once on a free loopback port with the sample data, and
/// the settings that point the plug-ins at it. Times are compared in UTC.
/// </summary>
public static class CalendarServerFixture
{
    private static readonly Lazy<HttpListener> Server = new(() =>
    {
        Environment.SetEnvironmentVariable("TZ", "UTC");
        TimeZoneInfo.ClearCachedData();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var url = $"http://127.0.0.1:{port}/";
        Environment.SetEnvironmentVariable("GRAPH_API_URL", url + "graph/");
        Environment.SetEnvironmentVariable("EWS_URL", url + "ews");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_API_URL", url + "google/calendar/v3/");
        return CalendarServer.Start(url, Path.Combine(AppContext.BaseDirectory, "sample.json"));
    });

    public static void EnsureStarted() => _ = Server.Value;

    /// <summary>Runs a timeline's day-view loader for one day, as the host does.</summary>
    public static (Activity[] Events, Exception Error) LoadDay(PluginLoader loader, Timeline timeline, DateTime day)
    {
        var done = new TaskCompletionSource<(Activity[], Exception)>(TaskCreationOptions.RunContinuationsAsynchronously);
        loader.Registry.DayViewLoaders[timeline.SourceTypeName].BeginLoad(new Dictionary<Timeline, object> { { timeline, null } }, day, day.AddDays(1),
            (results, error) => done.TrySetResult((results[timeline]?.Events, error)));
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)));
        return done.Task.Result;
    }

    public static string[] Describe(IEnumerable<Activity> activities) =>
        activities.Select(a => $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName}: {a.DisplayName}{(a.IsActive ? "" : " (inactive)")}").ToArray();
}
