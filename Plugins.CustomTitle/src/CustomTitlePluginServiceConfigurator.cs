/*
 * Registers the plugin's services in the dependency-injection container. One
 * JumpListRecentFileRetriever is built and passed into one CustomTitleRetreiver. That title
 * retriever is registered under its own type and as IDocumentRetreiver, so both resolve to the
 * same instance.
 */
using System.Diagnostics.CodeAnalysis;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
#pragma warning disable CA1812
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
#pragma warning restore CA1812
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            services.AddSingleton(jumpListRecentFileRetriever);

            // Uses the same jump-list instance registered above, so the enable flag the plugin
            // sets on its injected copy also reaches this retriever.
            var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);

            services.AddSingleton(customTitleRetreiver);
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);

        }
    }
}
