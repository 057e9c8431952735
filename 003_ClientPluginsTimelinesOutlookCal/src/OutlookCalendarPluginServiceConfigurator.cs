using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			// Registered as singletons, so every consumer shares one loader and one fetcher for
			// the app's lifetime.
			ServiceCollectionServiceExtensions.AddSingleton<OutlookCalendarDayViewLoader>(services);
			ServiceCollectionServiceExtensions.AddSingleton<OutlookCalendarActivityFetcher>(services);
		}
	}
}
