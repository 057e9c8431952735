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
			services.AddSingleton<OutlookCalendarDayViewLoader>();
			services.AddSingleton<OutlookCalendarActivityFetcher>();
			services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
		}
	}
}
