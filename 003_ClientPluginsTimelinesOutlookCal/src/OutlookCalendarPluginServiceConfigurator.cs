using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			// Registered as singletons, so every consumer shares one loader and one fetcher for
			// the app's lifetime; the add-timeline page is transient, so each one starts fresh.
			ServiceCollectionServiceExtensions.AddSingleton<OutlookCalendarDayViewLoader>(services);
			ServiceCollectionServiceExtensions.AddSingleton<OutlookCalendarActivityFetcher>(services);
			ServiceCollectionServiceExtensions.AddTransient<AddOutlookCalendarSourceTimelineViewModel>(services);
		}
	}
}
