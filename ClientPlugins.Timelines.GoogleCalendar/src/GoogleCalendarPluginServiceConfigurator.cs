/*
 * Registers the Google Calendar plugin's services: one shared calendar service built from the
 * plugin's content directory, shared importer, fetcher and day-view loader, and a new wizard view
 * model each time one is requested.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Built here rather than by the container so it receives the content directory from the
        // plugin context.
        services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
    }
}
