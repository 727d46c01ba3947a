using System.ComponentModel.DataAnnotations;
using LiteDB;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RadZen.Common.DataTransform;
using RadZen.Common.SecureTokens;
using RadZen.Common.SecureTokens.OptionModels;
using RadZen.DCMQ.Database;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Engine;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;
using Xunit;

namespace RadZen.DCMQ.Tests;

// The app's registrations over a fresh PostgreSQL database "dcmq_tests".
public sealed class DcmqFixture : IDisposable
{
	public const string Server = "Host=localhost;Username=postgres;Password=postgres;Database=";
	public IHost Host { get; }

	public DcmqFixture()
	{
		Host = new HostBuilder()
			.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
			{
				["ConnectionStrings:ApplicationDb"] = Server + "dcmq_tests",
				["ImageToken:SigningKey"] = new string('k', 32)
			}))
			.ConfigureServices((context, services) =>
			{
				services.Configure<ImageTokenOptions>(context.Configuration.GetSection("ImageToken"));
				services.AddApplicationDatabaseServices(context.Configuration, NullLoggerFactory.Instance);
				services.AddApplicationEngineServices(context.Configuration);
			}).Build();
		using (var scope = Host.Services.CreateScope())
			scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureDeleted();
		Host.InitializeApplicationDatabase();
	}

	public void Dispose() => Host.Dispose();
}

public class DcmqTests(DcmqFixture fixture) : IClassFixture<DcmqFixture>
{
	T Get<T>() where T : notnull => fixture.Host.Services.GetRequiredService<T>();
	IDCMQEngine Engine => Get<IDCMQEngine>();
	QueueEntryManager Entries => Get<QueueEntryManager>();

	T WithDb<T>(Func<ApplicationDbContext, T> work)
	{
		using var scope = fixture.Host.Services.CreateScope();
		return work(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
	}

	void Add(params object[] items) => WithDb(db => { db.AddRange(items); return db.SaveChanges(); });

	static QueueEntryModel Entry(string? queueID, string status, string patient = "DOE^JOHN", int hoursAgo = 1) => new()
	{
		QueueID = queueID, Status = status, PatientName = patient,
		ReceivedDateTime = DateTime.UtcNow.AddHours(-hoursAgo),
		SentDateTime = status == "Sent" ? DateTime.UtcNow.AddHours(-hoursAgo) : null
	};

	Task<QueueDefinitionModel> NewQueue(string name = "CT", bool tls = false) => Engine.ReconfigureQueue(new QueueDefinitionModel
	{
		Name = name, RemoteAETitle = "REMOTE", RemoteHost = "127.0.0.1", RemotePort = 11112, RequireTLS = tls, MaxRetries = 5
	});

	Task<int> Count(string queueID) => Entries.ListQueueEntries(queueID, null, 0, 5, null).ContinueWith(t => t.Result.RecordCount);

	[Fact]
	public async Task ReconfigureQueue_CreatesUpdatesAndRefusesBadInput()
	{
		var q = await NewQueue("Alpha");
		Assert.False(string.IsNullOrEmpty(q.QueueID));
		q.Name = "Beta";
		q.DataTransformRules = [new DataTransformRuleModel { TagPath = "(0010,0010)", ActionName = "DropElement" }];
		await Engine.ReconfigureQueue(q);
		var saved = await Engine.GetQueueDefinition(q.QueueID!);
		Assert.Equal("Beta", saved!.Name);
		Assert.Equal("(0010,0010)", Assert.Single(saved.DataTransformRules!).TagPath);
		Assert.Contains(await Get<QueueDefinitionManager>().ListQueueDefinitions(), d => d.QueueID == q.QueueID && d.Name == "Beta");
		foreach (var bad in new QueueDefinitionModel[]
		{
			new() { RemoteAETitle = "A", RemoteHost = "h" },
			new() { Name = "n", RemoteHost = "h" },
			new() { Name = "n", RemoteAETitle = "A" },
			new() { Name = "n", RemoteAETitle = "A", RemoteHost = "h", RemotePort = 70000 }
		})
			await Assert.ThrowsAsync<ValidationException>(() => Engine.ReconfigureQueue(bad));
	}

	[Fact]
	public async Task Status_CountsEntries_PauseThenResume()
	{
		var q = await NewQueue(tls: true);
		var id = q.QueueID!;
		Add(Entry(id, "Error"), Entry(id, "Error"), Entry(id, "Queued"), Entry(id, "Queued"), Entry(id, "Queued"),
			Entry(id, "InProgress"), Entry(id, "Sent"), Entry(id, "Sent", hoursAgo: 30));
		var s = Engine.GetOutboundQueueStatus(id);
		Assert.Equal((true, false, true, 2, 3, 1), (s.IsRunning, s.IsPaused, s.RequireTLS, s.ErrorCount, s.QueuedCount, s.SentCount1Day));
		Engine.PauseQueueProcessor(id, true);
		Assert.True(Engine.GetOutboundQueueStatus(id).IsPaused);
		Engine.PauseQueueProcessor(id, false);
		Assert.False(Engine.GetOutboundQueueStatus(id).IsPaused);
	}

	[Fact]
	public async Task StartAsync_StartsAProcessorForEveryQueue()
	{
		Add(new QueueDefinitionModel { QueueID = "stored", Name = "Stored", RemoteAETitle = "R", RemoteHost = "h" });
		Assert.False(Engine.GetOutboundQueueStatus("stored").IsRunning);
		await Engine.StartAsync(CancellationToken.None);
		Assert.True(Engine.GetOutboundQueueStatus("stored").IsRunning);
	}

	[Fact]
	public async Task ListQueueEntries_FiltersStatusPagesCountsAndSearches()
	{
		var id = (await NewQueue()).QueueID!;
		Add(Enumerable.Range(0, 7).Select(i => Entry(id, "Error", "ERR^" + i, i))
			.Append(Entry(id, "Queued", "SMITH^ANN")).Append(Entry(id, "Sent")).Append(Entry(null, "Queued", "LOST^ONE")).ToArray<object>());
		var page = await Entries.ListQueueEntries(id, ["ERROR"], 5, 5, null);
		Assert.Equal(7, page.RecordCount);
		Assert.Equal(["ERR^5", "ERR^6"], page.Items.Select(e => e.PatientName));
		Assert.Equal(9, await Count(id));
		Assert.Equal("SMITH^ANN", Assert.Single((await Entries.ListQueueEntries(id, null, 0, 5, "smith")).Items).PatientName);
		Assert.Empty((await Entries.ListQueueEntries(id, null, 0, 5, "lost^one")).Items);
		var orphan = Assert.Single((await Entries.ListQueueEntries("orphan", ["queued"], 0, 5, "lost^one")).Items);
		Assert.Null(orphan.QueueID);
	}

	[Fact]
	public async Task ManageQueueEntry_RequeuesReprioritizesCancelsAndMoves()
	{
		var id = (await NewQueue()).QueueID!;
		var failed = Entry(id, "Error");
		failed.ErrorMessage = "Association rejected";
		var queued = Entry(id, "Queued");
		var orphan = Entry(null, "Queued");
		Add(failed, queued, orphan);

		await Entries.ManageQueueEntry(id, failed.QueueEntryID, "requeue", new());
		var e = await Entries.GetQueueEntry(id, failed.QueueEntryID);
		Assert.Equal(("Queued", (string?)null, 5), (e!.Status, e.ErrorMessage, e.RetriesLeft));

		await Entries.ManageQueueEntry(id, queued.QueueEntryID, "reprioritize", new() { Priority = "high" });
		Assert.Equal("High", (await Entries.GetQueueEntry(id, queued.QueueEntryID))!.Priority);
		await Entries.ManageQueueEntry(id, queued.QueueEntryID, "cancel", new());
		Assert.Null(await Entries.GetQueueEntry(id, queued.QueueEntryID));

		Assert.NotNull(await Entries.GetQueueEntry(null, orphan.QueueEntryID));
		await Entries.ManageQueueEntry("orphan", orphan.QueueEntryID, "move", new() { TargetQueueID = id });
		var moved = await Entries.GetQueueEntry(id, orphan.QueueEntryID);
		Assert.Equal(("REMOTE", "127.0.0.1", 11112, 5), (moved!.DestAETitle, moved.DestHost, moved.DestPort, moved.RetriesLeft));
		await Assert.ThrowsAsync<KeyNotFoundException>(() => Entries.ManageQueueEntry("orphan", orphan.QueueEntryID, "cancel", new()));
		await Assert.ThrowsAsync<ArgumentException>(() => Entries.ManageQueueEntry(id, failed.QueueEntryID, "explode", new()));
	}

	[Fact]
	public async Task RequeueAllAndCancelAll_ForAQueueAndForTheOrphans()
	{
		var id = (await NewQueue()).QueueID!;
		Add(Entry(id, "Error"), Entry(id, "Error"), Entry(id, "Queued"), Entry(id, "Sent"));
		Assert.Equal(2, await Entries.RequeueAllEntries(id));
		var s = Engine.GetOutboundQueueStatus(id);
		Assert.Equal((0, 3), (s.ErrorCount, s.QueuedCount));
		Assert.Equal(3, await Entries.CancelAllEntries(id));
		Assert.Equal(1, await Count(id));

		var before = (await Entries.GetOrphanEntryCount()).EntryCount;
		Add(Entry(null, "Queued"), Entry(null, "Sent"));
		Assert.Equal(before + 2, (await Entries.GetOrphanEntryCount()).EntryCount);
		await Entries.CancelAllEntries("orphan");
		Assert.Equal(0, (await Entries.GetOrphanEntryCount()).EntryCount);
	}

	[Fact]
	public async Task RoutingRules_SaveListEditDelete()
	{
		var id = (await NewQueue()).QueueID!;
		var rules = Get<RoutingRuleManager>();
		var rule = await rules.SaveRoutingRule(new RoutingRuleModel
		{
			SourceAETitle = "MOD1", QueueID = id,
			Filters = [new() { TagName = "Modality", Op = RoutingRuleFilterOp.Ne, FilterString = "SR" }, new() { TagName = "StationName", FilterString = "X" }]
		});
		var listed = (await rules.ListRoutingRules()).Single(r => r.RuleID == rule.RuleID);
		Assert.Equal(RoutingRuleFilterOp.Ne, listed.Filters.Single(f => f.TagName == "Modality").Op);
		listed.Modality = "CT";
		listed.Filters.RemoveAll(f => f.TagName == "StationName");
		await rules.SaveRoutingRule(listed);
		var edited = (await rules.ListRoutingRules()).Single(r => r.RuleID == rule.RuleID);
		Assert.Equal(("CT", "Modality"), (edited.Modality, Assert.Single(edited.Filters).TagName));
		await rules.DeleteRoutingRule(rule.RuleID);
		Assert.DoesNotContain(await rules.ListRoutingRules(), r => r.RuleID == rule.RuleID);
		await Assert.ThrowsAsync<ValidationException>(() => rules.SaveRoutingRule(new RoutingRuleModel()));
	}

	[Fact]
	public async Task RemoveQueue_RemovesItsEntriesAndRules()
	{
		var id = (await NewQueue()).QueueID!;
		var other = (await NewQueue()).QueueID!;
		Add(Entry(id, "Queued"), Entry(other, "Queued"));
		var rules = Get<RoutingRuleManager>();
		var rule = await rules.SaveRoutingRule(new RoutingRuleModel { QueueID = id, Filters = [new() { TagName = "Modality", FilterString = "CT" }] });
		await Engine.RemoveQueue(id);
		Assert.Null(await Engine.GetQueueDefinition(id));
		Assert.False(Engine.GetOutboundQueueStatus(id).IsRunning);
		Assert.DoesNotContain(await rules.ListRoutingRules(), r => r.QueueID == id);
		Assert.Equal(0, WithDb(db => db.Set<RoutingRuleFilterModel>().Count(f => f.RoutingRuleId == rule.RuleID)));
		Assert.Equal((0, 1), (await Count(id), await Count(other)));
	}

	[Fact]
	public void GetImageToken_CarriesEntryAndQueue()
	{
		var token = Entries.GetImageToken("orphan", "e1");
		var service = new SecureTokenService(Get<IOptions<ImageTokenOptions>>().Value);
		service.ValidateToken(token.Token);
		var claims = service.ReadToken(token.Token, ["http://dcmq.example/entryid", "http://dcmq.example/queueid"]);
		Assert.Equal(("e1", "orphan"), (claims["http://dcmq.example/entryid"], claims["http://dcmq.example/queueid"]));
	}
}

public class MigrateDatabaseTypeTaskTests
{
	[Fact]
	public void MigrateApplicationDb_CopiesLiteDbIntoPostgres_UnsupportedTypeCopiesNothing()
	{
		var file = Path.Combine(Path.GetTempPath(), $"dcmq-{Guid.NewGuid()}.db");
		using (var lite = new LiteDatabase(file))
		{
			lite.GetCollection<QueueDefinitionModel>("queuedefinitions").Insert(new[]
			{
				new QueueDefinitionModel { QueueID = "q1", Name = "One", RemoteAETitle = "A", RemoteHost = "h" },
				new QueueDefinitionModel { QueueID = "q2", Name = "Two", RemoteAETitle = "B", RemoteHost = "h" }
			});
			lite.GetCollection<RoutingRuleModel>("routingrules").Insert(new RoutingRuleModel
			{
				QueueID = "q1", Filters = [new() { Id = Guid.NewGuid(), TagName = "Modality", FilterString = "CT" }]
			});
			lite.GetCollection<QueueEntryModel>("queueentries").Insert(new[]
			{
				new QueueEntryModel { QueueID = "q1", PatientName = "A", ReceivedDateTime = DateTime.UtcNow },
				new QueueEntryModel { PatientName = "B" }
			});
		}
		var target = DcmqFixture.Server + "dcmq_tests_migrate";
		using var db = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(target).Options, null!);
		db.Database.EnsureDeleted();
		new MigrateDatabaseTypeTask(Serilog.Core.Logger.None, "mongodb", $"Filename={file}", "postgres", target).MigrateApplicationDb();
		Assert.False(db.Database.CanConnect());

		new MigrateDatabaseTypeTask(Serilog.Core.Logger.None, "litedb", $"Filename={file}; Mode=Shared;", "postgres", target).MigrateApplicationDb();
		Assert.Equal(["One", "Two"], db.QueueDefinitions.OrderBy(q => q.Name).Select(q => q.Name).ToList());
		Assert.Equal(("q1", "Modality"), db.RoutingRules.Include(r => r.Filters).AsEnumerable().Select(r => (r.QueueID, r.Filters.Single().TagName)).Single());
		Assert.Equal(("A", "q1"), db.QueueEntries.Where(e => e.ReceivedDateTime != null).AsEnumerable().Select(e => (e.PatientName, e.QueueID)).Single());
		Assert.Null(db.QueueEntries.Single(e => e.PatientName == "B").QueueID);
		File.Delete(file);
	}
}
