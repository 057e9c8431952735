// The host program's stand-in: loads the five plug-ins through the loader and runs one command
// on a data folder: dayview DATE, fetch FROM TO, or documents (lines of process, pid and window
// title, tab-separated, on standard input).
using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Host DATA_FOLDER dayview DATE | fetch FROM TO | documents");
    return 2;
}

using var loader = new PluginLoader(Path.GetFullPath(args[0]));
loader.Load(new[] { "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.OutlookCalendar", "Plugins.Acrobat", "Plugins.CustomTitle" }.Select(Assembly.Load).ToArray());
Console.WriteLine("source types: " + string.Join(", ", loader.Registry.SourceTypes.Keys));
Console.WriteLine("timeline types: " + string.Join(", ", loader.Registry.TimelineTypes.Keys));
Console.WriteLine("document retrievers: " + string.Join(", ", loader.DocumentRetreivers.Select(r => r.GetType().Name)));
var dayStartShift = loader.Settings.GetSnapshot().GetDayStartShift();

switch (args[1])
{
    case "dayview":
        var day = DateTime.Parse(args[2]).AsDay();
        foreach (var timeline in loader.Store.Load(loader.Registry))
        {
            Console.WriteLine($"{timeline.GetDisplayName()} ({timeline.SourceTypeName}):");
            if (!loader.Registry.DayViewLoaders.TryGetValue(timeline.SourceTypeName, out var dayViewLoader))
            {
                Console.WriteLine("  no day-view loader");
                continue;
            }
            var done = new TaskCompletionSource<(DayViewLoadResult, Exception)>(TaskCreationOptions.RunContinuationsAsynchronously);
            dayViewLoader.BeginLoad(new Dictionary<Timeline, object> { { timeline, null } }, day.AsStartDateTime(dayStartShift), day.AsEndDateTime(dayStartShift),
                (results, error) => done.TrySetResult((results.GetValueOrDefault(timeline), error)));
            if (!done.Task.Wait(TimeSpan.FromMinutes(1)))
                Console.WriteLine("  error: no answer");
            else if (done.Task.Result.Item2 != null)
                Console.WriteLine("  error: " + done.Task.Result.Item2.Message.Split('\n')[0]);
            else
                Print(done.Task.Result.Item1.Events);
        }
        break;
    case "fetch":
        foreach (var timeline in loader.Store.Load(loader.Registry))
        {
            Console.WriteLine($"{timeline.GetDisplayName()} ({timeline.SourceTypeName}):");
            if (!loader.Registry.ActivityFetchers.TryGetValue(timeline.SourceTypeName, out var fetcher))
                Console.WriteLine("  no activity fetcher");
            else
                try
                {
                    Print(fetcher.Enumerate(timeline, DateTime.Parse(args[2]).AsDay(), DateTime.Parse(args[3]).AsDay(), null, default).ToList());
                }
                catch (Exception exception)
                {
                    Console.WriteLine("  error: " + exception.Message.Split('\n')[0]);
                }
        }
        break;
    case "documents":
        for (string line; (line = Console.In.ReadLine()) != null;)
        {
            var parts = line.Split('\t');
            if (parts.Length < 2)
                continue;
            var application = new ApplicationInfo { ProcessName = parts[0], ProcessId = int.Parse(parts[1]), WindowTitle = parts.ElementAtOrDefault(2) ?? "" };
            var document = loader.DocumentRetreivers.Select(r => r.GetDocument(application)).FirstOrDefault(d => d != null);
            Console.WriteLine(document == null
                ? $"{application.ProcessName}: no document"
                : $"{application.ProcessName}: {document.DocumentGroupName} | {document.DocumentName} ({document.DocumentType})");
        }
        break;
    default:
        Console.Error.WriteLine("unknown command " + args[1]);
        return 2;
}
return 0;

static void Print(IEnumerable<Activity> activities)
{
    foreach (var a in activities)
        Console.WriteLine($"  {a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm} | {a.Group?.DisplayName} | {a.DisplayName} | {(a.IsActive ? "active" : "inactive")}");
}
