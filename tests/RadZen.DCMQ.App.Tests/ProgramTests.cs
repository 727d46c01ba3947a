/*
 * Calls the non-public static Program.Main through reflection with command-line arguments, and
 * Program.CreateHostBuilder directly, to check the migrate verb, a service-control option and the
 * design-time host. The migrate test writes a LiteDB file and runs Main once with a source type
 * that does not match it and once with no type given. It then reads the PostgreSQL target through
 * its own context. Each task Main returns is raced against a delay, so a run that goes on to start
 * the service fails the test instead of hanging it.
 */
using System.Reflection;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.App.Tests;

// Program.Main and Program.CreateHostBuilder, as the command line and the EF Core tools call them.
[Collection("app")]
public class ProgramTests
{
	/// <summary>
	/// Main must be a non-public static method returning Task; the argument array is passed as its
	/// single parameter.
	/// </summary>
	static Task RunMain(params string[] args) =>
		(Task)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

	[Fact]
	public async Task MigrateVerbCopiesTheLiteDbFileIntoPostgresAndDoesNotStartTheService_OtherTypesCopyNothing()
	{
		var liteFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "dcmq.db");
		using (var lite = new LiteDB.LiteDatabase(liteFile))
		{
			lite.GetCollection<QueueDefinitionModel>("queuedefinitions").Insert(new QueueDefinitionModel { QueueID = "q1", Name = "Migrated", RemoteAETitle = "PACS", RemoteHost = "pacs" });
			lite.GetCollection<RoutingRuleModel>("routingrules").Insert(new RoutingRuleModel { QueueID = "q1", Filters = [new() { Id = Guid.NewGuid(), TagName = "Modality", FilterString = "CT" }] });
			lite.GetCollection<QueueEntryModel>("queueentries").Insert(new QueueEntryModel { QueueID = "q1", PatientName = "A", ReceivedDateTime = DateTime.Now });
		}
		var target = AppFactory.Postgres + "dcmq_apptests_migrated";
		using var db = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(target).Options, null!);
		// The target is dropped first so CanConnect can show that the mongodb run created no
		// database at all.
		db.Database.EnsureDeleted();

		await RunMain("migrate", "--from-type", "mongodb", "--from-connection-string", $"Filename={liteFile}", "--to-connection-string", target);
		Assert.False(db.Database.CanConnect());

		var run = RunMain("migrate", "--from-connection-string", $"Filename={liteFile}", "--to-connection-string", target);
		// A run that went on to start the service would not finish, so WhenAny would return the
		// delay after a minute and the Same check would fail.
		Assert.Same(run, await Task.WhenAny(run, Task.Delay(60000)));
		Assert.Equal("Migrated", db.QueueDefinitions.Single().Name);
		Assert.Equal("Modality", db.RoutingRules.Include(r => r.Filters).Single().Filters.Single().TagName);
		Assert.Equal("A", db.QueueEntries.Single().PatientName);
	}

	[Fact]
	public async Task ServiceControlOptionSaysWhatItWouldDoAndExits()
	{
		var output = new StringWriter();
		// Console output is redirected to capture the message and restored in finally, because
		// Console.Out is shared by the whole process.
		var console = Console.Out;
		Console.SetOut(output);
		try
		{
			var run = RunMain("--install");
			Assert.Same(run, await Task.WhenAny(run, Task.Delay(30000)));
		}
		finally { Console.SetOut(console); }
		Assert.Contains("install service 'RadZen.DCMQ' (display name 'RadZen DCMQ', description 'DICOM image transmission service.')", output.ToString());
	}

	[Fact]
	public void DesignTimeHostResolvesBothContexts_AndRefusesAnUnknownIdentityProvider()
	{
		// An in-memory sqlite connection lets the Identity context resolve without a server; the
		// application context only has to build its model.
		using (var host = Program.CreateHostBuilder(["--Identity:DbProvider=sqlite", "--Identity:ConnectionString=Data Source=:memory:"]).Build())
		using (var scope = host.Services.CreateScope())
		{
			Assert.NotNull(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Model);
			Assert.Equal("Microsoft.EntityFrameworkCore.Sqlite", scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Database.ProviderName);
		}

		using var other = Program.CreateHostBuilder(["--Identity:DbProvider=oracle"]).Build();
		using var otherScope = other.Services.CreateScope();
		// The failure may come back wrapped by dependency injection or model building, so the
		// message is read from the base exception.
		var error = Assert.ThrowsAny<Exception>(() => otherScope.ServiceProvider.GetRequiredService<IdentityDbContext>().Model);
		Assert.Equal("Unsupported provider: oracle", error.GetBaseException().Message);
	}
}
