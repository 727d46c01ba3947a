/*
 * Hosts the web app in memory for the app tests, on PostgreSQL databases and a temporary storage
 * folder of its own, and gives tests helpers to sign in over HTTP, add Identity users and run work
 * on the application database. CreateHostBuilder layers the test settings over the default
 * configuration and adds the database, engine and shared service registrations. CreateHost then
 * drops both databases, runs the application and Identity initializers and starts the engine
 * before any client is created. AppFixture owns one factory and disposes it when its test class is
 * done.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using RadZen.DCMQ.App;
using RadZen.DCMQ.Database;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Engine;
using RadZen.Identity.Core;

namespace RadZen.DCMQ.App.Tests;

public sealed class AppFixture : IDisposable
{
	internal AppFactory App { get; } = new();
	public void Dispose() => App.Dispose();
}

/// <summary>
/// The service as Program wires it (Startup plus Program's registrations and pre-launch), on its own
/// PostgreSQL databases and storage folder.
/// </summary>
internal class AppFactory : WebApplicationFactory<Startup>
{
	/// <summary>
	/// Every test database uses this server prefix with its own database name appended, which keeps
	/// each test area's data apart.
	/// </summary>
	public const string Postgres = "Host=localhost;Username=postgres;Password=postgres;Database=";
	/// <summary>
	/// Each factory instance gets a new temp folder; it is added as Storage:RootPath in a later
	/// source than Settings, so it overrides any earlier value for that key.
	/// </summary>
	public readonly string Storage = Directory.CreateTempSubdirectory("dcmq-storage").FullName;
	public static readonly Dictionary<string, string?> Settings = new()
	{
		["ConnectionStrings:ApplicationDb"] = Postgres + "dcmq_apptests",
		["Identity:DbProvider"] = "npgsql",
		["Identity:ConnectionString"] = Postgres + "dcmq_apptests_identity",
	};

	protected override IHostBuilder CreateHostBuilder() => Host.CreateDefaultBuilder()
		.ConfigureWebHostDefaults(web => web.UseStartup<Startup>())
		.ConfigureAppConfiguration(c => c.AddInMemoryCollection(Settings).AddInMemoryCollection(new Dictionary<string, string?> { ["Storage:RootPath"] = Storage }))
		.ConfigureServices((context, services) =>
		{
			services.AddApplicationDatabaseServices(context.Configuration, NullLoggerFactory.Instance);
			services.AddApplicationEngineServices(context.Configuration);
			services.AddApplicationSharedServices(context.Configuration);
		});

	protected override IHost CreateHost(IHostBuilder builder)
	{
		// Both databases are dropped after the host is built but before the initializers run, so
		// each run starts from an empty schema rather than rows left by an earlier run.
		var host = base.CreateHost(builder);
		using (var scope = host.Services.CreateScope())
		{
			scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureDeleted();
			scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Database.EnsureDeleted();
		}
		host.InitializeApplicationDatabase();
		host.InitializeIdentityDb<IdentityDbContext, IdentityUser, IdentityRole>().Wait();
		// The engine start is waited on synchronously because CreateHost is not async; the engine
		// is running before the first request.
		host.Services.GetRequiredService<IDCMQEngine>().StartAsync(CancellationToken.None).Wait();
		return host;
	}

	/// <summary>Signs in through the Identity login page; returns the login response.</summary>
	public async Task<HttpResponseMessage> SignIn(HttpClient client, string email, string password)
	{
		// The login page is fetched first to take the antiforgery token from its hidden input. The
		// same client keeps the cookie that the token is paired with, so the POST is accepted.
		var page = await client.GetStringAsync("/Identity/Account/Login");
		var token = System.Text.RegularExpressions.Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
		return await client.PostAsync("/Identity/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
		{
			["Input.Email"] = email, ["Input.Password"] = password, ["__RequestVerificationToken"] = token
		}));
	}

	/// <summary>
	/// Redirects are not followed, so tests can assert on a 302 and its Location header.
	/// </summary>
	public HttpClient NewClient() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

	/// <summary>
	/// The user name is set to the e-mail, the value the login form posts, and the e-mail is marked
	/// confirmed so a confirmation setting cannot block sign-in.
	/// </summary>
	public async Task AddUser(string email, string password, string role)
	{
		using var scope = Services.CreateScope();
		var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
		var user = new IdentityUser { UserName = email, Email = email, EmailConfirmed = true };
		await users.CreateAsync(user, password);
		await users.AddToRoleAsync(user, role);
	}

	/// <summary>
	/// Runs the work in a fresh scope, then saves whatever it added or changed before the scope
	/// ends and returns the work's result.
	/// </summary>
	public T WithDb<T>(Func<ApplicationDbContext, T> work)
	{
		using var scope = Services.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
		var result = work(db);
		db.SaveChanges();
		return result;
	}
}
