using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RadZen.DCMQ.Database.Services;

namespace RadZen.DCMQ.Database;

public static class ApplicationDatabaseServices
{
	// Connection string: ConnectionStrings:ApplicationDb (PostgreSQL). Options are a singleton so the
	// singleton managers can open their own contexts.
	public static IServiceCollection AddApplicationDatabaseServices(this IServiceCollection services, IConfiguration configuration, ILoggerFactory loggerFactory) =>
		services.AddDbContext<ApplicationDbContext>(o => o
			.UseNpgsql(configuration.GetConnectionString(ApplicationDbContext.ConnectionStringName))
			.UseLoggerFactory(loggerFactory), ServiceLifetime.Scoped, ServiceLifetime.Singleton);

	public static void InitializeApplicationDatabase(this IHost host)
	{
		using var scope = host.Services.CreateScope();
		scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
	}
}
