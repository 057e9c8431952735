// Stand-in for the host's plug-in API and document tracking, with the loader that does the host's part.
using System.Linq.Expressions;
using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public string Spec { get; init; }
        public string AssemblyDir { get; init; }
        public string ContentDir { get; init; }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        None,
        CachedByProcess,
        CachedByWindowTitle
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public int CallOrder { get; set; }
        public DocumentCacheOption DocumentCacheOption { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) => CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    /// <summary>Creates a timeline type whose loader, fetcher and add-timeline page come from the type's own configurator.</summary>
    public class TypeCreator
    {
        private readonly PluginLoader loader;

        public TypeCreator(PluginLoader loader, PluginContext pluginContext)
        {
            this.loader = loader;
            PluginContext = pluginContext;
        }

        public PluginContext PluginContext { get; }

        public TimelineType CreateTimelineType(string name, IServiceConfigurator configurator,
            TimelineType.PredefinedDisplayName displayName, Func<TimelineType, Timeline> timelineCreator)
        {
            var registry = loader.Registry;
            var timelineType = new TimelineType(PluginContext.Spec, name, () => displayName.DisplayName).WithAllowMultipleInstances();
            registry.RegisterTimeline(timelineType);
            registry.RegisterTimelineFactory(name, () => timelineCreator(timelineType));
            registry.RegisterSourceType(new SourceType(name, () => displayName.DisplayName, 0));

            var services = new ServiceCollection();
            loader.AddHostServices(services);
            var hostServiceCount = services.Count;
            configurator.ConfigureServices(services);
            var provider = services.BuildServiceProvider();
            foreach (var serviceType in services.Skip(hostServiceCount).Select(d => d.ServiceType))
            {
                if (typeof(IDayViewLoader).IsAssignableFrom(serviceType))
                    registry.RegisterDayViewLoader(name, (IDayViewLoader)provider.GetRequiredService(serviceType));
                if (typeof(IActivityFetcher).IsAssignableFrom(serviceType))
                    registry.RegisterActivityFetcher(name, (IActivityFetcher)provider.GetRequiredService(serviceType));
                if (typeof(WizardModel<TimelineEditorWizardState>).IsAssignableFrom(serviceType))
                    registry.RegisterAddTimelineViewModelFactory(name, () => (WizardModel<TimelineEditorWizardState>)provider.GetRequiredService(serviceType));
            }
            return timelineType;
        }
    }
}

namespace Finkit.ManicTime.Client
{
    /// <summary>
    /// Does the host's part: builds the container with the host services, runs every plug-in's
    /// configurators and constructs every [Plugin] class.
    /// </summary>
    public class PluginLoader : IDisposable
    {
        private readonly string dataDir;

        public PluginLoader(string dataDir)
        {
            this.dataDir = dataDir;
            Settings = new GlobalAppSettings(dataDir);
            Store = new TimelineStore(dataDir);
        }

        public PluginRegistry Registry { get; } = new();
        public GlobalAppSettings Settings { get; }
        public TimelineStore Store { get; }
        public IServiceProvider Services { get; private set; }
        public List<object> Plugins { get; } = new();
        public IDocumentRetreiver[] DocumentRetreivers { get; private set; }

        public void AddHostServices(IServiceCollection services)
        {
            services.AddSingleton(Settings);
            services.AddSingleton(Store);
            services.AddSingleton<ITimelineTypeRegistry>(Registry);
            services.AddSingleton<ISourceTypeRegistry>(Registry);
            services.AddSingleton<ITimelineFactory>(Registry);
            services.AddSingleton<ITimelineEntityFactory>(Registry);
            services.AddSingleton<ITranslator>(Translation.Current);
            services.AddSingleton(new TimelinesMessageClient(Store));
            services.AddSingleton(new IPE());
        }

        public void Load(params Assembly[] assemblies)
        {
            var services = new ServiceCollection();
            AddHostServices(services);
            var plugins = assemblies.Select(assembly => (Types: GetTypes(assembly), Context: new PluginContext
            {
                Spec = assembly.GetName().Name,
                AssemblyDir = Path.GetDirectoryName(assembly.Location),
                ContentDir = Path.Combine(dataDir, "Plugins", assembly.GetName().Name)
            })).ToList();
            foreach (var (types, context) in plugins)
                foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                    ((IServiceConfigurator)Create(type, context, null)).ConfigureServices(services);
            Services = services.BuildServiceProvider();
            foreach (var (types, context) in plugins)
                foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                    Plugins.Add(Create(type, context, Services));
            DocumentRetreivers = Services.GetServices<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0).ToArray();
        }

        public void Dispose()
        {
            foreach (var plugin in Plugins.OfType<IDisposable>())
                plugin.Dispose();
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // Types built on WPF do not load where WPF is missing; the others still do.
                return exception.Types.Where(t => t != null);
            }
        }

        private object Create(Type type, PluginContext context, IServiceProvider provider)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType, context, provider)).ToArray());
        }

        private object Resolve(Type type, PluginContext context, IServiceProvider provider)
        {
            if (type == typeof(PluginContext))
                return context;
            if (type == typeof(TimelineTypeCreator))
                return new TimelineTypeCreator((name, create) => create(new TypeCreator(this, context)));
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
            {
                var resultType = type.GetGenericArguments()[0];
                var getService = Expression.Call(Expression.Constant(provider), typeof(IServiceProvider).GetMethod(nameof(IServiceProvider.GetService)), Expression.Constant(resultType));
                return Expression.Lambda(type, Expression.Convert(getService, resultType)).Compile();
            }
            return provider.GetRequiredService(type);
        }
    }
}
