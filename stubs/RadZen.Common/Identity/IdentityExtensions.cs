// Stand-in for the RadZen.Identity libraries: ASP.NET Core Identity, its EF Core store and default UI, wired from settings.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Hosting;

namespace RadZen.Identity.Core
{
	public static class IdentityCoreExtensions
	{
		public static IServiceCollection AddRadzenIdentity(this IServiceCollection services, IConfiguration configuration)
		{
			services.AddIdentity<IdentityUser, IdentityRole>().AddEntityFrameworkStores<IdentityDbContext>().AddDefaultTokenProviders();
			services.Configure<IdentityOptions>(configuration.GetSection("Identity:Options"));
			return services;
		}

		public static IServiceCollection AddRadzenIdentityDb(this IServiceCollection services, IConfiguration configuration)
		{
			var identity = configuration.GetSection("Identity");
			// IdentityDbContext takes non-generic options, which DI would otherwise take from the first context registered.
			services.AddScoped(sp => new IdentityDbContext(sp.GetRequiredService<DbContextOptions<IdentityDbContext>>()));
			return services.AddDbContext<IdentityDbContext>(options =>
			{
				var provider = identity["DbProvider"] ?? "";
				_ = provider.ToLower() switch
				{
					"sqlite" => options.UseSqlite(identity["ConnectionString"]),
					"npgsql" => options.UseNpgsql(identity["ConnectionString"]),
					_ => throw new Exception($"Unsupported provider: {provider}")
				};
			});
		}

		public static IServiceCollection AddRadzenAuthentication(this IServiceCollection services, IConfiguration configuration)
		{
			services.ConfigureApplicationCookie(options =>
			{
				options.LoginPath = "/Identity/Account/Login";
				options.LogoutPath = "/Identity/Account/Logout";
				options.AccessDeniedPath = "/Identity/Account/AccessDenied";
				options.ExpireTimeSpan = TimeSpan.FromMinutes(configuration.GetValue("Identity:CookieExpiryMinutes", 60));
			});
			return services;
		}

		// Creates the store, the roles Administrator and Operator, and the Administrator account (user name = e-mail, as the default login page signs in by e-mail).
		public static async Task InitializeIdentityDb<TContext, TUser, TRole>(this IHost host)
			where TContext : DbContext where TUser : IdentityUser, new() where TRole : IdentityRole, new()
		{
			using var scope = host.Services.CreateScope();
			var sp = scope.ServiceProvider;
			var db = sp.GetRequiredService<TContext>();
			if (!await db.Database.EnsureCreatedAsync())
				try { await db.Set<TRole>().AnyAsync(); }
				catch { await db.GetService<IRelationalDatabaseCreator>().CreateTablesAsync(); }
			var roles = sp.GetRequiredService<RoleManager<TRole>>();
			foreach (var role in new[] { "Administrator", "Operator" })
				if (!await roles.RoleExistsAsync(role))
					Check(await roles.CreateAsync(new TRole { Name = role }));
			var admin = sp.GetRequiredService<IConfiguration>().GetSection("Identity:Administrator");
			var users = sp.GetRequiredService<UserManager<TUser>>();
			if (admin["Email"] is string email && await users.FindByNameAsync(email) == null)
			{
				var user = new TUser { UserName = email, Email = email, EmailConfirmed = true };
				Check(await users.CreateAsync(user, admin["Password"] ?? ""));
				Check(await users.AddToRoleAsync(user, "Administrator"));
			}
		}

		static void Check(IdentityResult result)
		{
			if (!result.Succeeded)
				throw new InvalidOperationException(string.Join(" ", result.Errors.Select(e => e.Description)));
		}
	}
}

namespace RadZen.Identity.Core.Services
{
	// E-mail notifications are not part of this program: the handler only logs.
	public class EmailEventHandler<T>
	{
		public EmailEventHandler(ILogger<EmailEventHandler<T>> logger) =>
			logger.LogInformation("E-mail events of type {Type} are logged only: no e-mail notifier is configured in this program.", typeof(T).Name);
	}
}

namespace RadZen.Identity.UI
{
	public static class IdentityUIExtensions
	{
		public static IServiceCollection AddRadzenIdentityUI(this IServiceCollection services, IConfiguration configuration)
		{
			new IdentityBuilder(typeof(IdentityUser), typeof(IdentityRole), services).AddDefaultUI();
			return services;
		}

		public static IEndpointRouteBuilder MapIdentityArea(this IEndpointRouteBuilder endpoints)
		{
			endpoints.MapRazorPages();
			return endpoints;
		}
	}
}
