/*
 * Registers the document retriever with the host's dependency injection container.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor;

public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Singleton, so the retriever's per-process document cache lasts across all lookups.
        services.AddSingleton<IDocumentRetreiver, InventorRetriever>();
    }
}
