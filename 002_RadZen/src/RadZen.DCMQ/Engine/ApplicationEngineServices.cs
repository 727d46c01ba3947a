using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RadZen.DCMQ.Engine.Services;

namespace RadZen.DCMQ.Engine;

public static class ApplicationEngineServices
{
	public static IServiceCollection AddApplicationEngineServices(this IServiceCollection services, IConfiguration configuration) => services
		.AddSingleton<QueueDefinitionManager>()
		.AddSingleton<RoutingRuleManager>()
		.AddSingleton<QueueEntryManager>()
		.AddSingleton<IDCMQEngine, DCMQEngine>();

	public static IServiceCollection AddApplicationSharedServices(this IServiceCollection services, IConfiguration configuration) => services
		.AddScoped<Outrage.EventBus.IEventBus, Outrage.EventBus.EventBus>()
		.AddSingleton<RadZen.Common.Storage.IStorageServiceManager, RadZen.Common.Storage.StorageServiceManager>()
		.Configure<RadZen.Common.Models.ProductInfoModel>(configuration.GetSection("ProductInfo"));
}
