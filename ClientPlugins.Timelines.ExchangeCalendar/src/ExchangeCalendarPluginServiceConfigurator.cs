/*
 * Registers the Exchange calendar plugin's types with dependency injection. Authentication,
 * credentials, data access, fetching, the calendar service and day-view loading each get one
 * shared instance, while the add-timeline wizard view model is created anew each time.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Shared.Logging;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<Office365CalendarService>();
            // Transient, so each resolve yields fresh view model state.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<Office365Credentials>();
        }
    }
}
