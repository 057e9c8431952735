// Stand-in for the host's timeline API: timelines, their entities and types, the registries and factories.
using System.Text.Json;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public Dictionary<string, object> Properties { get; } = new();
        public string TimelineKey { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string GetDisplayName() => string.IsNullOrEmpty(DisplayName) ? getDefaultDisplayName(this) : DisplayName;

        /// <summary>Values read from JSON are converted to the asked type.</summary>
        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            return value is JsonElement element ? element.Deserialize<T>() : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
        }
    }

    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(string spec, string name, Func<string> getDisplayName)
        {
            Spec = spec;
            Name = name;
            this.getDisplayName = getDisplayName;
        }

        public string Spec { get; }
        public string Name { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();

        public class PredefinedDisplayName
        {
            public PredefinedDisplayName(string displayName) => DisplayName = displayName;
            public string DisplayName { get; }
        }
    }

    public static class TimelineTypeIds
    {
        public const string Activity = "Activity";
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }

    public delegate void TimelineTypeCreator(string name, Func<TypeCreator, TimelineType> create);
}

namespace Finkit.ManicTime.Plugins
{
    public class TimelineEntity
    {
        public Timeline Timeline { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : TimelineEntity, new();
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : TimelineEntity
    {
        public string GroupId { get; set; } = Guid.NewGuid().ToString("N");
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : TimelineEntity
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Groups.Group Group { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
    }
}

namespace Finkit.ManicTime.Activities
{
    public class SingleGroupActivity : Plugins.Activities.Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Expanded,
        Collapsed
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Finkit.ManicTime.Plugins.Activities.Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(IEnumerable<Finkit.ManicTime.Plugins.Activities.Activity> events, Finkit.ManicTime.Plugins.Folders.Folder[] focusedDayFolders, object loadStateData)
        {
            Events = events.ToArray();
            FocusedDayFolders = focusedDayFolders;
            LoadStateData = loadStateData;
        }

        public Finkit.ManicTime.Plugins.Activities.Activity[] Events { get; }
        public Finkit.ManicTime.Plugins.Folders.Folder[] FocusedDayFolders { get; }
        public object LoadStateData { get; }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : TimelineEntity;
    }
}

namespace Finkit.ManicTime.Client
{
    using Finkit.ManicTime.Client.ActivityTimelines;

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> create);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Order { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string icon32Path) { Icon32Path = icon32Path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    /// <summary>The host's registries and factories in one: it keeps what the plug-ins register.</summary>
    public class PluginRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly Dictionary<string, Func<Timeline>> timelineFactories = new();
        private readonly List<(string TimelineTypeName, Type Type, Func<TimelineEntity> Create)> entityFactories = new();

        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;
        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> create) where T : Timeline => timelineFactories[timelineTypeName] = create;
        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> create) where T : TimelineEntity => entityFactories.Add((timelineTypeName, typeof(T), create));
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> create) => AddTimelineViewModelFactories[sourceTypeName] = create;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        public Timeline Create(string timelineTypeName, string sourceTypeName)
        {
            if (!timelineFactories.TryGetValue(timelineTypeName, out var create))
                throw new InvalidOperationException($"No timeline type {timelineTypeName} is registered.");
            var timeline = create();
            timeline.SourceTypeName = sourceTypeName;
            timeline.TimelineKey = Guid.NewGuid().ToString();
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : TimelineEntity, new()
        {
            var factory = entityFactories.FirstOrDefault(f => f.TimelineTypeName == timeline.TimelineType.Name && typeof(T).IsAssignableFrom(f.Type)).Create;
            var entity = factory != null ? (T)factory() : new T();
            entity.Timeline = timeline;
            return entity;
        }
    }
}
