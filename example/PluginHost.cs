using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.AppSettings;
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
    public PluginHost(Assembly part, GlobalAppSettings settings, string contentDir)
    {
        var types = LoadableTypes(part);
        var context = new PluginContext(part.GetName().Name, Path.GetDirectoryName(part.Location), contentDir);
        var services = new ServiceCollection();
        services.AddSingleton(settings);
        services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        services.AddSingleton(context);

        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var configurator = type.GetConstructor(new[] { typeof(PluginContext) }) != null
                ? (IServiceConfigurator)Activator.CreateInstance(type, context)
                : (IServiceConfigurator)Activator.CreateInstance(type);
            configurator.ConfigureServices(services);
        }

        var builder = new ContainerBuilder();
        builder.Populate(services);
        var pluginTypes = types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null).ToArray();
        pluginTypes.ToList().ForEach(t => builder.RegisterType(t).SingleInstance());
        Container = builder.Build();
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

    public void Dispose()
    {
        Plugins.OfType<IDisposable>().ToList().ForEach(p => p.Dispose());
        Container.Dispose();
    }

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
