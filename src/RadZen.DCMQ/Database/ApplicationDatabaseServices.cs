using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RadZen.DCMQ.Database.Services;

namespace RadZen.DCMQ.Database;

/// <summary>
/// Registers and creates the application database.
/// </summary>
public static class ApplicationDatabaseServices
{
	/// <summary>
	/// Registers ApplicationDbContext on the PostgreSQL database of ConnectionStrings:ApplicationDb. The options are a
	/// singleton so the singleton managers can open their own contexts.
	/// </summary>
	public static IServiceCollection AddApplicationDatabaseServices(this IServiceCollection services, IConfiguration configuration, ILoggerFactory loggerFactory)
	{
		return services.AddDbContext<ApplicationDbContext>(o => o
			.UseNpgsql(configuration.GetConnectionString(ApplicationDbContext.ConnectionStringName))
			.UseLoggerFactory(loggerFactory), ServiceLifetime.Scoped, ServiceLifetime.Singleton);
	}

	/// <summary>
	/// Creates the application database and its tables when they do not exist yet.
	/// </summary>
	public static void InitializeApplicationDatabase(this IHost host)
	{
		using var scope = host.Services.CreateScope();
		scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
	}
}
