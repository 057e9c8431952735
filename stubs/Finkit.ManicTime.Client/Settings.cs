// Stand-in for the host's settings, day-start shift and time helpers.
using System.Text.Json;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
    }

    /// <summary>Settings come from settings.json (one JSON object) in the data folder.</summary>
    public class GlobalAppSettings
    {
        public const string FileName = "settings.json";
        private readonly string dataDir;

        public GlobalAppSettings(string dataDir)
        {
            this.dataDir = dataDir;
            Directory.CreateDirectory(dataDir);
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(object owner = null, bool writable = false)
        {
            var path = Path.Combine(dataDir, FileName);
            var values = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path))
                : new Dictionary<string, JsonElement>();
            return new Snapshot(dataDir, values);
        }

        /// <summary>Calls back with a new snapshot whenever the settings file changes; errors of the callback are logged.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            var watcher = new FileSystemWatcher(dataDir, FileName);
            FileSystemEventHandler handler = (_, _) =>
            {
                try
                {
                    onChanged(GetSnapshot());
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }
            };
            watcher.Changed += handler;
            watcher.Created += handler;
            watcher.Renamed += (sender, e) => handler(sender, e);
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        private class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly string dataDir;
            private readonly Dictionary<string, JsonElement> values;

            public Snapshot(string dataDir, Dictionary<string, JsonElement> values)
            {
                this.dataDir = dataDir;
                this.values = values;
            }

            public T Get<T>(string key) => values.TryGetValue(key, out var value) ? value.Deserialize<T>() : default;

            public string DataDir() => dataDir;
        }
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public readonly struct DayStartShift
    {
        public DayStartShift(TimeSpan value) => Value = value;

        public TimeSpan Value { get; }

        public static implicit operator TimeSpan(DayStartShift shift) => shift.Value;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    using Finkit.ManicTime.Shared.AppSettings;

    public static class DayStartShiftAppSettingsExtensions
    {
        public const string DayStartShiftKey = "DayStartShift";

        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings) => new(settings.Get<TimeSpan>(DayStartShiftKey));

        /// <summary>The date of the (shifted) day the time falls in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>The time moved back by the shift, as on an unshifted clock.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }

    /// <summary>Day numbers are whole days since <see cref="Epoch"/>.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static readonly DateTime Epoch = new(2000, 1, 1);

        public static DateTime AsStartDateTime(this int day, TimeSpan dayStartShift) => Epoch.AddDays(day) + dayStartShift;

        public static DateTime AsEndDateTime(this int day, TimeSpan dayStartShift) => Epoch.AddDays(day + 1) + dayStartShift;

        public static int AsDay(this DateTime date) => (date.Date - Epoch).Days;
    }

    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Common.Diagnostics
{
    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o");
    }
}
