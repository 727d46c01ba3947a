using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RadZen.DCMQ.Engine.Services;

namespace RadZen.DCMQ.Engine;

/// <summary>
/// Registers the engine and the services the app's components share.
/// </summary>
public static class ApplicationEngineServices
{
	/// <summary>
	/// Registers the queue engine and the queue definition, routing rule and queue entry managers.
	/// </summary>
	public static IServiceCollection AddApplicationEngineServices(this IServiceCollection services, IConfiguration configuration)
	{
		return services
			.AddSingleton<QueueDefinitionManager>()
			.AddSingleton<RoutingRuleManager>()
			.AddSingleton<QueueEntryManager>()
			.AddSingleton<IDCMQEngine, DCMQEngine>();
	}

	/// <summary>
	/// Registers the event bus (one per browser session), the storage services and the product information.
	/// </summary>
	public static IServiceCollection AddApplicationSharedServices(this IServiceCollection services, IConfiguration configuration)
	{
		return services
			.AddScoped<Outrage.EventBus.IEventBus, Outrage.EventBus.EventBus>()
			.AddSingleton<RadZen.Common.Storage.IStorageServiceManager, RadZen.Common.Storage.StorageServiceManager>()
			.Configure<RadZen.Common.Models.ProductInfoModel>(configuration.GetSection("ProductInfo"));
	}
}
