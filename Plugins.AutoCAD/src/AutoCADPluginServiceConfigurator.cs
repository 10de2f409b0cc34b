/*
 * Registers AutoCADRetriever as the singleton IDocumentRetreiver when ConfigureServices runs, so
 * one instance and its per-window drawing cache serve every document lookup from that container.
 */
using ManicTime;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoCAD
{
    public class AutoCADPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, AutoCADRetriever>();
        }
    }
}
