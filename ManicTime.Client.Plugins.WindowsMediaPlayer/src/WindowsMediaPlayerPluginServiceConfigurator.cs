/*
 * Registers both player retrievers under the same document retriever interface, so either one can
 * supply a document depending on the player version.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime.Client.Plugins.WindowsMediaPlayer;

public class WindowsMediaPlayerPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, WindowsMediaPlayerRetreiver>();
        services.AddSingleton<IDocumentRetreiver, WindowsMediaPlayerLegacyRetreiver>();
    }
}
