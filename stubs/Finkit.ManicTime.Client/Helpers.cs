// Stand-in for the host's helpers, logging, password decryption, COM lookup and timeline store.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;
    }

    public static class RandomColorGenerator
    {
        /// <summary>The same text always gives the same colour.</summary>
        public static int GetRandomColor(string text)
        {
            uint hash = 2166136261;
            foreach (var c in text ?? "")
                hash = (hash ^ c) * 16777619;
            return ColorHelper.RgbValuesToColor((int)(hash & 0xFF), (int)((hash >> 8) & 0xFF), (int)((hash >> 16) & 0xFF));
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int attempts = 3)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string text) =>
            string.IsNullOrEmpty(text) || text == displayName ? displayName : displayName + Environment.NewLine + text;

        public static string GetPluginTooltipDescription(this string displayName, string text) => GetPluginDetailsDescription(displayName, text);
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("error: " + exception);

        public static void WriteInfo(string format, params object[] args) =>
            Console.Error.WriteLine("info: " + (args.Length == 0 ? format : string.Format(format, args)));
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        [DllImport("ole32.dll")]
        private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid clsid);

        [DllImport("oleaut32.dll")]
        private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object instance);

        /// <summary>Finds a running COM object on Windows; elsewhere there is no COM and this throws.</summary>
        public static object GetActiveObject(string progId)
        {
            Marshal.ThrowExceptionForHR(CLSIDFromProgID(progId, out var clsid));
            Marshal.ThrowExceptionForHR(GetActiveObject(ref clsid, IntPtr.Zero, out var instance));
            return instance;
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Decrypts stored passwords; the stand-in's own reversible encoding is base64 of UTF-8.</summary>
    public class IPE
    {
        public string Decrypt(string encrypted) => Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class TimelinesMessageClient
    {
        private readonly TimelineStore store;

        public TimelinesMessageClient(TimelineStore store) => this.store = store;

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            store.Save(timeline);
            return Task.FromResult(timeline);
        }
    }

    /// <summary>The timelines kept in timelines.json in the data folder.</summary>
    public class TimelineStore
    {
        private readonly object lockObject = new();
        private readonly string path;

        public TimelineStore(string dataDir) => path = Path.Combine(dataDir, "timelines.json");

        public record StoredTimeline(string TimelineType, string SourceTypeName, string TimelineKey, string DisplayName,
            TimeSpan UpdateInterval, long Timestamp, Dictionary<string, JsonElement> Properties);

        public List<Timeline> Load(ITimelineFactory factory) => Read().Select(stored =>
        {
            var timeline = factory.Create(stored.TimelineType, stored.SourceTypeName);
            timeline.TimelineKey = stored.TimelineKey;
            timeline.DisplayName = stored.DisplayName;
            timeline.UpdateInterval = stored.UpdateInterval;
            timeline.Timestamp = stored.Timestamp;
            foreach (var (key, value) in stored.Properties ?? new())
                timeline.Properties[key] = value.ValueKind == JsonValueKind.String ? value.GetString() : value;
            return timeline;
        }).ToList();

        public void Save(Timeline timeline)
        {
            lock (lockObject)
            {
                var timelines = Read();
                timelines.RemoveAll(t => t.TimelineKey == timeline.TimelineKey);
                timeline.Timestamp++;
                timelines.Add(new StoredTimeline(timeline.TimelineType.Name, timeline.SourceTypeName, timeline.TimelineKey,
                    timeline.DisplayName, timeline.UpdateInterval, timeline.Timestamp,
                    timeline.Properties.ToDictionary(p => p.Key, p => JsonSerializer.SerializeToElement(p.Value))));
                File.WriteAllText(path, JsonSerializer.Serialize(timelines, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        private List<StoredTimeline> Read() =>
            File.Exists(path) ? JsonSerializer.Deserialize<List<StoredTimeline>>(File.ReadAllText(path)) : new();
    }
}

namespace Finkit.ManicTime.Shared.Threading
{
    /// <summary>The Exchange page imports this namespace but calls nothing in it: this type only makes it exist.</summary>
    public static class ThreadingNamespace
    {
    }
}
