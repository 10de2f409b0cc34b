/*
 * Builds a dependency-injection container for one plug-in assembly and then drives that assembly's
 * document retrievers, timeline factory, day-view loader and activity fetcher. The constructor
 * does the work in a fixed order. It registers the host's services in a ServiceCollection, lets
 * every concrete IServiceConfigurator in the assembly add its own, copies the collection into an
 * Autofac builder, registers each [Plugin] type as a singleton and resolves them all. Later calls
 * reach the plug-in's work through Container, most of them through the TimelineRegistry singleton.
 * GetDocuments ranks retrievers by their attribute's call order, using 10 when the attribute is
 * absent. Dispose ends the host's life.
 */
using System.Reflection;
using System.Text.Json;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Utils;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Example;

/// <summary>Does the host's part for one plug-in part: its services, its configurators, the container and its [Plugin] classes.</summary>
public sealed class PluginHost : IDisposable
{
    /// <summary>
    /// Configurators must run before Populate, because Populate copies the registrations present at
    /// that moment; services added to the collection afterwards would not reach the container.
    /// </summary>
    public PluginHost(Assembly part, GlobalAppSettings settings, string contentDir)
    {
        var types = LoadableTypes(part);
        // The name and folder come from the loaded assembly file; only the content folder is the
        // caller's choice.
        var context = new PluginContext(part.GetName().Name, Path.GetDirectoryName(part.Location), contentDir);
        var services = new ServiceCollection();
        services.AddSingleton(settings);
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        services.AddSingleton(context);
        services.AddSingleton(new IPE(settings.KeyProvider));
        // One registry object backs all five registrations below. Whatever the plug-in registers
        // through any of these interfaces can be read back from the same object through Registry.
        var registry = new TimelineRegistry();
        services.AddSingleton(registry);
        services.AddSingleton<ITimelineTypeRegistry>(registry);
        services.AddSingleton<ISourceTypeRegistry>(registry);
        services.AddSingleton<ITimelineEntityFactory>(registry);
        services.AddSingleton<ITimelineFactory>(registry);
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton<TimelinesMessageClient>();

        // Configurators run in the order LoadableTypes returns them. If two register the same
        // service, the later registration is the one a single resolve returns.
        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            // GetConstructor only finds public constructors. A type with neither a public
            // PluginContext constructor nor a public parameterless one makes Activator throw
            // MissingMethodException.
            var configurator = type.GetConstructor(new[] { typeof(PluginContext) }) != null
                ? (IServiceConfigurator)Activator.CreateInstance(type, context)
                : (IServiceConfigurator)Activator.CreateInstance(type);
            configurator.ConfigureServices(services);
        }

        var builder = new ContainerBuilder();
        builder.Populate(services);
        // Plug-ins are found by the [Plugin] attribute alone, not by an interface. Each is
        // registered under its own concrete type as a singleton, so Plugins holds the same
        // instances that any later resolve of that type returns.
        var pluginTypes = types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null).ToArray();
        pluginTypes.ToList().ForEach(t => builder.RegisterType(t).SingleInstance());
        Container = builder.Build();
        // Resolving right after Build constructs every plug-in now, in scan order. An exception in
        // a plug-in constructor therefore fails the whole host constructor.
        Plugins = pluginTypes.Select(t => Container.Resolve(t)).ToArray();
    }

    public IContainer Container { get; }

    public object[] Plugins { get; }

    /// <summary>Asks every registered retriever, in call order, for the application's document.</summary>
    public (string Retriever, DocumentInfo Document)[] GetDocuments(ApplicationInfo application)
        => Container.Resolve<IEnumerable<IDocumentRetreiver>>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 10)
            .Select(r => (r.GetType().Name, r.GetDocument(application)))
            .ToArray();

    /// <summary>
    /// Resolved on each access, but as a singleton it is the same registry object every time.
    /// </summary>
    public TimelineRegistry Registry => Container.Resolve<TimelineRegistry>();

    /// <summary>Creates the part's timeline from the factory it registered, with the properties of a JSON file.</summary>
    public Timeline CreateTimeline(string propertiesFile)
    {
        // Single() requires that the part registered exactly one timeline factory; none or several
        // throws InvalidOperationException. Calling the factory makes a new timeline.
        var timeline = Registry.TimelineFactories.Values.Single()();
        using var properties = JsonDocument.Parse(File.ReadAllText(propertiesFile));
        foreach (var property in properties.RootElement.EnumerateObject())
        {
            // JSON values are mapped to CLR values. Strings stay strings, true and false become
            // bool, and a number that fits in an Int32 becomes int: 30 gives int 30, while 2.5 or
            // 3000000000 give a double. Objects, arrays and null are kept as a cloned JsonElement,
            // which stays valid after the document is disposed at the end of the method.
            timeline.Properties[property.Name] = property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString(),
                JsonValueKind.True or JsonValueKind.False => property.Value.GetBoolean(),
                JsonValueKind.Number => property.Value.TryGetInt32(out var number) ? number : property.Value.GetDouble(),
                _ => property.Value.Clone()
            };
        }

        return timeline;
    }

    /// <summary>The day view's activities from the registered loader, for the days from the first date to the last.</summary>
    public Activity[] LoadDayView(Timeline timeline, DateTime fromDate, DateTime toDate)
    {
        // The loader reports through a callback, and this TaskCompletionSource turns the callback
        // into a return value. TrySet ignores any call after the first.
        var loaded = new TaskCompletionSource<Activity[]>();
        // A type name with no registered loader throws KeyNotFoundException. The end passed is the
        // midnight after toDate, so a toDate of 15:30 still loads that whole day; the only
        // timeline is mapped to a null state.
        Registry.DayViewLoaders[timeline.TimelineType.TypeName].BeginLoad(
            new Dictionary<Timeline, object> { [timeline] = null },
            fromDate.Date,
            toDate.Date.AddDays(1),
            (results, error) =>
            {
                if (error != null)
                {
                    loaded.TrySetException(error);
                }
                else
                {
                    // The loader must answer under the same timeline key it was given, or this
                    // indexer throws inside the callback.
                    loaded.TrySetResult(results[timeline].Activities);
                }
            });
        // Blocks until the callback has run. An error passed to the callback is rethrown here as
        // it is, not wrapped in an AggregateException.
        return loaded.Task.GetAwaiter().GetResult();
    }

    /// <summary>The activities from the registered fetcher, for the days from the first date to the last.</summary>
    public Activity[] FetchActivities(Timeline timeline, DateTime fromDate, DateTime toDate)
        => Registry.ActivityFetchers[timeline.TimelineType.TypeName]
            .Enumerate(timeline, (int)new Date(fromDate), (int)new Date(toDate), null, DefaultNodeBehavior.Include)
            .ToArray();

    public void Dispose()
    {
        // Plug-in instances that implement IDisposable are disposed before the container that
        // created them.
        Plugins.OfType<IDisposable>().ToList().ForEach(p => p.Dispose());
        Container.Dispose();
    }

    /// <summary>
    /// Returns every type of the assembly that could be loaded; on a partial failure it drops only
    /// the null entries of the exception's Types array.
    /// </summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // where WPF is missing, the views' types do not load; the rest does
            return e.Types.Where(t => t != null).ToArray();
        }
    }
}
