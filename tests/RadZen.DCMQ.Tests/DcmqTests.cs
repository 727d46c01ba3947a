/*
 * Tests the engine, queue-entry and routing-rule services against a PostgreSQL database that
 * DcmqFixture drops and initializes once per test class. The fixture builds a bare host with only
 * the database and engine registrations and the connection string, so no web layer or Identity is
 * involved. Each test creates its own queues through ReconfigureQueue and its entries through Add,
 * which commits in a short-lived scope, then checks results through the services. Rows from
 * earlier tests remain in the shared database. Entries with a null QueueID are the orphans that
 * the services reach under the id "orphan".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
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
				["ConnectionStrings:ApplicationDb"] = Server + "dcmq_tests"
			}))
			.ConfigureServices((context, services) =>
			{
				services.AddApplicationDatabaseServices(context.Configuration, NullLoggerFactory.Instance);
				services.AddApplicationEngineServices(context.Configuration);
			}).Build();
		// The database is dropped before InitializeApplicationDatabase, so the class starts
		// without rows from a previous run.
		using (var scope = Host.Services.CreateScope())
			scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureDeleted();
		Host.InitializeApplicationDatabase();
	}

	public void Dispose() => Host.Dispose();
}

public class DcmqTests(DcmqFixture fixture) : IClassFixture<DcmqFixture>
{
	/// <summary>
	/// Services are resolved from the host's root provider, not from a scope.
	/// </summary>
	T Get<T>() where T : notnull => fixture.Host.Services.GetRequiredService<T>();
	IDCMQEngine Engine => Get<IDCMQEngine>();
	QueueEntryManager Entries => Get<QueueEntryManager>();

	/// <summary>
	/// Unlike the app helpers, this one does not save; Add calls SaveChanges itself.
	/// </summary>
	T WithDb<T>(Func<ApplicationDbContext, T> work)
	{
		using var scope = fixture.Host.Services.CreateScope();
		return work(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
	}

	void Add(params object[] items) => WithDb(db => { db.AddRange(items); return db.SaveChanges(); });

	/// <summary>
	/// ReceivedDateTime is hoursAgo before now, and only Sent entries get a SentDateTime, set to
	/// the same moment. For example, Entry(id, "Error", "ERR^3", 3) was received three hours ago
	/// and has no sent time.
	/// </summary>
	static QueueEntryModel Entry(string? queueID, string status, string patient = "DOE^JOHN", int hoursAgo = 1) => new()
	{
		QueueID = queueID, Status = status, PatientName = patient,
		ReceivedDateTime = DateTime.UtcNow.AddHours(-hoursAgo),
		SentDateTime = status == "Sent" ? DateTime.UtcNow.AddHours(-hoursAgo) : null
	};

	Task<QueueDefinitionModel> NewQueue() => Engine.ReconfigureQueue(new QueueDefinitionModel
	{
		Name = "CT", RemoteAETitle = "REMOTE", RemoteHost = "127.0.0.1", RemotePort = 11112, MaxRetries = 5
	});

	/// <summary>
	/// Counts through the service rather than the table: the page size is 5, but RecordCount is the
	/// total, so 9 can come back.
	/// </summary>
	Task<int> Count(string queueID) => Entries.ListQueueEntries(queueID, null, 0, 5, null).ContinueWith(t => t.Result.RecordCount);

	[Fact]
	public async Task StartAsync_StartsAProcessorForEveryQueue()
	{
		// Stored directly, bypassing the engine, so its processor starts only when StartAsync
		// reads the stored queue definitions.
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
		// ERR^i was received i hours ago. Skipping 5 with a page size of 5 returns ERR^5 and
		// ERR^6, so entries are ordered newest first. The filter "ERROR" matching "Error" shows
		// the status match ignores case.
		var page = await Entries.ListQueueEntries(id, ["ERROR"], 5, 5, null);
		Assert.Equal(7, page.RecordCount);
		Assert.Equal(["ERR^5", "ERR^6"], page.Items.Select(e => e.PatientName));
		// Nine entries belong to the queue: seven errors, one queued and one sent. The orphan is
		// not counted, and the search for it here finds nothing.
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

		// Requeue clears the error message and resets RetriesLeft to the queue's MaxRetries of 5.
		await Entries.ManageQueueEntry(id, failed.QueueEntryID, "requeue", new());
		var e = await Entries.GetQueueEntry(id, failed.QueueEntryID);
		Assert.Equal(("Queued", (string?)null, 5), (e!.Status, e.ErrorMessage, e.RetriesLeft));

		// The priority is given in lower case and stored as High. Cancel deletes the entry, so the
		// lookup afterwards returns null.
		await Entries.ManageQueueEntry(id, queued.QueueEntryID, "reprioritize", new() { Priority = "high" });
		Assert.Equal("High", (await Entries.GetQueueEntry(id, queued.QueueEntryID))!.Priority);
		await Entries.ManageQueueEntry(id, queued.QueueEntryID, "cancel", new());
		Assert.Null(await Entries.GetQueueEntry(id, queued.QueueEntryID));

		Assert.NotNull(await Entries.GetQueueEntry(null, orphan.QueueEntryID));
		// Moving an orphan copies the target queue's AE title, host, port and retry limit onto the
		// entry. The entry then no longer answers to "orphan", so a cancel there throws
		// KeyNotFoundException.
		await Entries.ManageQueueEntry("orphan", orphan.QueueEntryID, "move", new() { TargetQueueID = id });
		var moved = await Entries.GetQueueEntry(id, orphan.QueueEntryID);
		Assert.Equal(("REMOTE", "127.0.0.1", 11112, 5), (moved!.DestAETitle, moved.DestHost, moved.DestPort, moved.RetriesLeft));
		await Assert.ThrowsAsync<KeyNotFoundException>(() => Entries.ManageQueueEntry("orphan", orphan.QueueEntryID, "cancel", new()));
		// An unknown action name raises ArgumentException.
		await Assert.ThrowsAsync<ArgumentException>(() => Entries.ManageQueueEntry(id, failed.QueueEntryID, "explode", new()));
	}

	[Fact]
	public async Task CancelAllKeepsAQueuesSentEntries_RequeueAllAndCancelAllForTheOrphans()
	{
		var id = (await NewQueue()).QueueID!;
		Add(Entry(id, "Error"), Entry(id, "Queued"), Entry(id, "Sent"));
		// Of Error, Queued and Sent, cancel-all removes the two that are not Sent and returns that
		// count.
		Assert.Equal(2, await Entries.CancelAllEntries(id));
		Assert.Equal(1, await Count(id));

		// The orphan count is read first because orphans from other tests share the database.
		// Requeue-all returns 1 here and keeps the requeued entry's RetriesLeft of 2.
		var before = (await Entries.GetOrphanEntryCount()).EntryCount;
		var failed = Entry(null, "Error");
		failed.RetriesLeft = 2;
		Add(failed, Entry(null, "Sent"));
		Assert.Equal(before + 2, (await Entries.GetOrphanEntryCount()).EntryCount);
		Assert.Equal(1, await Entries.RequeueAllEntries("orphan"));
		var requeued = await Entries.GetQueueEntry(null, failed.QueueEntryID);
		Assert.Equal(("Queued", 2), (requeued!.Status, requeued.RetriesLeft));
		// For orphans, cancel-all removes the Sent entry as well, leaving none at all.
		await Entries.CancelAllEntries("orphan");
		Assert.Equal(0, (await Entries.GetOrphanEntryCount()).EntryCount);
	}

	[Fact]
	public async Task RemoveQueue_RemovesItsEntriesAndRules()
	{
		var id = (await NewQueue()).QueueID!;
		// A second queue shows that removal takes only the removed queue's entries.
		var other = (await NewQueue()).QueueID!;
		Add(Entry(id, "Queued"), Entry(other, "Queued"));
		var rules = Get<RoutingRuleManager>();
		var rule = await rules.SaveRoutingRule(new RoutingRuleModel { QueueID = id, Filters = [new() { TagName = "Modality", FilterString = "CT" }] });
		await Engine.RemoveQueue(id);
		Assert.Null(await Engine.GetQueueDefinition(id));
		Assert.False(Engine.GetOutboundQueueStatus(id).IsRunning);
		Assert.DoesNotContain(await rules.ListRoutingRules(), r => r.QueueID == id);
		// Filters are counted in the database by the rule's id, so any filter rows left without
		// their rule would show up.
		Assert.Equal(0, WithDb(db => db.Set<RoutingRuleFilterModel>().Count(f => f.RoutingRuleId == rule.RuleID)));
		Assert.Equal((0, 1), (await Count(id), await Count(other)));
	}
}
