/*
 * Registers AcrobatRetreiver as the single shared IDocumentRetreiver implementation in the
 * plugin's dependency injection container.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Acrobat;

public class AcrobatPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<IDocumentRetreiver, AcrobatRetreiver>();
	}
}
