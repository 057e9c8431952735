/*
 * Registers the plugin's services with the dependency-injection container so the plugin
 * constructor and its collaborators can receive them.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Office365CalendarService = ClientPlugins.Timelines.ExchangeCalendar.Office365CalendarService;

using Office365Authentication = ClientPlugins.Timelines.ExchangeCalendar.Office365Authentication;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Office365Credentials = ClientPlugins.Timelines.ExchangeCalendar.Office365Credentials;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Singletons give one instance per container, so every consumer of these services
            // receives the same object.
            services.AddSingleton<Office365Authentication>();
            // Transient, so each resolution yields a new wizard view model.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<ManicTime.Office365Calendar.DataAccessApi>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
        }
    }
}
