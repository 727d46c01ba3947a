/*
 * Renders the dashboard's queue cards, the routing-rule table and the queue manager page with
 * bUnit, over the real engine and a PostgreSQL database rebuilt for every test instance. Each test
 * then drives them through clicks, form submits and selects. The constructor registers the
 * application's database, engine and shared services with in-memory settings, grants a fake user
 * the Administrator role and three policies, then drops and re-creates the schema. Tests seed data
 * through the engine and through WithDb, then wait with WaitForAssertion, because the components
 * update asynchronously after each action.
 */
using AngleSharp.Dom;
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using RadZen.Common.SecureTokens.OptionModels;
using RadZen.DCMQ.App.Components.QueueManager;
using RadZen.DCMQ.App.Components.QueueStatus;
using RadZen.DCMQ.App.Components.RoutingRules;
using RadZen.DCMQ.Database;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Engine;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.App.Tests;

// The dashboard's and the queue page's components with the real engine on PostgreSQL, signed in as an Administrator.
[Collection("app")]
public class ComponentTests : BunitContext
{
	public ComponentTests()
	{
		// Ten seconds gives the components' database and engine calls time to finish before a wait
		// gives up.
		DefaultWaitTimeout = TimeSpan.FromSeconds(10);
		var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
		{
			["ConnectionStrings:ApplicationDb"] = AppFactory.Postgres + "dcmq_apptests_ui",
			["ImageToken:SigningKey"] = new string('k', 32)
		}).Build();
		Services.AddSingleton<IConfiguration>(configuration);
		Services.AddLogging();
		Services.Configure<ImageTokenOptions>(configuration.GetSection("ImageToken"));
		Services.AddApplicationDatabaseServices(configuration, NullLoggerFactory.Instance);
		Services.AddApplicationEngineServices(configuration);
		Services.AddApplicationSharedServices(configuration);
		SignInAsAdministrator(this);
		// EnsureDeleted then EnsureCreated builds the schema straight from the model, so no rows
		// from another test remain. The bool result is returned only to fit WithDb's signature.
		WithDb(db => { db.Database.EnsureDeleted(); return db.Database.EnsureCreated(); });
	}

	/// <summary>
	/// Static so the second bUnit context in the session test can sign in the same way; bUnit
	/// treats the named policies as satisfied without evaluating them.
	/// </summary>
	static void SignInAsAdministrator(BunitContext context)
	{
		var auth = context.AddAuthorization();
		auth.SetAuthorized("admin@dcmq.local");
		auth.SetRoles("Administrator");
		auth.SetPolicies("QueueConfigurationAccessPolicy", "QueueManagementAccessPolicy", "RoutingRuleManagementPolicy");
	}

	IDCMQEngine Engine => Services.GetRequiredService<IDCMQEngine>();

	/// <summary>
	/// Each call gets its own scope and context, and SaveChanges commits the work so the
	/// components' own contexts can read it.
	/// </summary>
	T WithDb<T>(Func<ApplicationDbContext, T> work)
	{
		using var scope = Services.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
		var result = work(db);
		db.SaveChanges();
		return result;
	}

	/// <summary>
	/// The engine creates the queue and assigns its QueueID; the card test shows it running.
	/// Entries are then added directly, plus one entry with no queue that counts as unassigned.
	/// With no entries passed, only that unassigned entry is added.
	/// </summary>
	async Task<QueueDefinitionModel> AddQueue(string name, params (string Status, string Priority)[] entries)
	{
		var queue = await Engine.ReconfigureQueue(new QueueDefinitionModel { Name = name, RemoteAETitle = "PACS", RemoteHost = "pacs", RequireTLS = true });
		WithDb(db =>
		{
			foreach (var (status, priority) in entries)
				db.Add(new QueueEntryModel { QueueID = queue.QueueID, Status = status, Priority = priority, PatientName = $"{status} patient", DestAETitle = "PACS", SentDateTime = DateTime.UtcNow });
			return db.Add(new QueueEntryModel { PatientName = "Unassigned" });
		});
		return queue;
	}

	// Clicks the button with that text or title once it has rendered.
	static void Click<T>(IRenderedComponent<T> cut, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
		cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Contains(text) || b.GetAttribute("title") == text).Click());

	[Fact]
	public async Task QueueCardsShowStatusAndCounts_ConfigurationRefusesAnEmptyName_CogSavesAnEdit_TrashRemovesTheQueue()
	{
		// Two Error entries, one Queued and one Sent within the last day: the error badge reads 2,
		// the 24-hour sent badge reads 1, and AddQueue's extra entry makes the unassigned count 1.
		var queue = await AddQueue("CT out", ("Error", "High"), ("Error", "Low"), ("Queued", "Low"), ("Sent", "Low"));
		var cut = Render<QueueStatusComponent>();
		cut.WaitForAssertion(() => Assert.Contains("Unassigned entries: 1", cut.Markup));
		cut.WaitForAssertion(() => Assert.Contains("CT out", cut.Markup));
		Assert.Equal("2", cut.Find("[title='Entries with errors'] > span").TextContent);
		Assert.Equal("1", cut.Find("[title='Entries sent in the last 24 hours'] > span").TextContent);
		Assert.NotEmpty(cut.FindAll("[title='Running']"));
		Assert.NotEmpty(cut.FindAll("[title='SSL/TLS encryption enabled']"));

		Click(cut, "Add a new queue");
		cut.WaitForAssertion(() => Assert.Contains("Performance", cut.Markup));
		// An empty new-queue form must show the name message and create nothing, so the engine
		// still lists just the one queue.
		cut.Find("form").Submit();
		cut.WaitForAssertion(() => Assert.Contains("Enter a queue name.", cut.Markup));
		Assert.Single(await Engine.ListQueueDefinitions());
		Click(cut, "Cancel");

		Click(cut, "Configure this queue");
		// The name input may render after the dialog opens, so the change runs inside the wait.
		// The save must rename the one queue, not add a second.
		cut.WaitForAssertion(() => cut.Find("input[placeholder='Queue name']").Change("CT renamed"));
		cut.Find("form").Submit();
		cut.WaitForAssertion(() => Assert.DoesNotContain("Performance", cut.Markup));
		Assert.Equal("CT renamed", Assert.Single(await Engine.ListQueueDefinitions()).Name);

		Click(cut, "Remove this queue");
		cut.WaitForAssertion(() => Assert.Contains("Remove this queue?", cut.Markup));
		Click(cut, "Remove queue");
		cut.WaitForAssertion(() => Assert.DoesNotContain("CT renamed", cut.Markup));
		// Removing the queue takes its four entries with it; the one row left is the unassigned
		// entry, which belongs to no queue.
		Assert.Empty(await Engine.ListQueueDefinitions());
		Assert.Equal(1, WithDb(db => db.Set<QueueEntryModel>().Count()));
	}

	[Fact]
	public async Task ACogClickOpensTheConfigurationInItsOwnSessionOnly()
	{
		await AddQueue("CT out");
		// A second browser session: its own service scope over the same application services.
		using var scope = Services.CreateScope();
		using var other = new BunitContext();
		// Services not registered in the second context resolve from the scope, so both sessions
		// share the engine and database.
		other.Services.AddFallbackServiceProvider(scope.ServiceProvider);
		SignInAsAdministrator(other);
		var second = other.Render<QueueStatusComponent>();
		second.WaitForAssertion(() => Assert.Contains("CT out", second.Markup));
		// The first session renders after the second already shows the queue. Opening
		// configuration there must not reach the second session's markup, so open-dialog state
		// cannot live in the services they share.
		var first = Render<QueueStatusComponent>();
		Click(first, "Configure this queue");
		first.WaitForAssertion(() => Assert.Contains("Performance", first.Markup));
		Assert.DoesNotContain("Performance", second.Markup);
	}

	[Fact]
	public async Task RoutingRulesShowTheirQueue_EditorRequiresAQueue_DeleteAsksThenDeletes()
	{
		var queue = await AddQueue("MR out");
		var rules = Services.GetRequiredService<RoutingRuleManager>();
		// Saved through RoutingRuleManager with a real queue, so the table shows the rule with
		// that queue's name.
		await rules.SaveRoutingRule(new RoutingRuleModel { SourceAETitle = "MR1", QueueID = queue.QueueID, Filters = [new() { TagName = "Modality", FilterString = "MR" }] });
		var cut = Render<RoutingRulesComponent>();
		cut.WaitForAssertion(() => Assert.Contains("MR out", cut.Find("table").TextContent));

		// A rule stored without a change notice, and without a queue, shows on the failsafe poll; its delete
		// dialog names no queue after another rule's dialog was declined.
		WithDb(db => db.Add(new RoutingRuleModel { SourceAETitle = "US1", QueueID = "" }));
		// A forced render brings in the rule stored behind the component's back; the table must
		// then reach two rows.
		cut.Render();
		cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));
		Click(cut, "Delete this rule");
		cut.WaitForAssertion(() => Assert.Contains("Target Queue", cut.Markup));
		Click(cut, "Cancel");
		// Index 1 is the second row's delete button, the rule without a queue. Its dialog must
		// name the source title and must not show a queue label carried over from the declined
		// first dialog.
		cut.WaitForAssertion(() => cut.FindAll("button[title='Delete this rule']")[1].Click());
		cut.WaitForAssertion(() => Assert.Contains("US1", cut.Find(".pf-v5-c-modal-box").TextContent));
		Assert.DoesNotContain("Target Queue", cut.Markup);
		Click(cut, "Delete rule");
		cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tbody tr")));

		Click(cut, "Add a new rule");
		cut.WaitForAssertion(() => Assert.Contains("Edit routing rule", cut.Markup));
		// Submitting without a queue shows the validation message. The last select on the form
		// picks the queue, and choosing the real one lets the save add a second row.
		cut.Find("form").Submit();
		cut.WaitForAssertion(() => Assert.Contains("Select a queue.", cut.Markup));
		cut.FindAll("form select").Last().Change(queue.QueueID);
		cut.Find("form").Submit();
		cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));

		// Click matches on contained text, so "Delete" takes the first such button in page order.
		// After confirming, one rule is left both in the table and in storage.
		Click(cut, "Delete");
		cut.WaitForAssertion(() => Assert.Contains("Delete routing rule?", cut.Markup));
		Click(cut, "Delete rule");
		cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tbody tr")));
		Assert.Single(await rules.ListRoutingRules());
	}

	[Fact]
	public async Task QueuePagePagesFiltersPausesResumesAndRequeuesAll()
	{
		// Twelve entries cycle through four statuses, three of each. Five rows to a page makes
		// page 1 of 3, and filtering to error leaves 3 items on a single page.
		var statuses = Enumerable.Range(0, 12).Select(i => (new[] { "Queued", "InProgress", "Sent", "Error" }[i % 4], "Medium")).ToArray();
		var queue = await AddQueue("US out", statuses);
		var cut = Render<QueueManagerComponent>(p => p.Add(c => c.QueueID, queue.QueueID));
		cut.WaitForAssertion(() => Assert.Contains("page 1 of 3", cut.Markup));
		Assert.Equal(5, cut.FindAll("tbody tr").Count);

		cut.Find("select").Change("error");
		cut.WaitForAssertion(() => Assert.Contains("page 1 of 1 (3 items)", cut.Markup));

		// Auto-refresh switched off while its first refresh is still loading: no refresh follows.
		IElement Interval() => cut.FindAll("select").Single(s => s.TextContent.Contains("Auto-refresh off"));
		// Both changes run in one dispatcher call, so auto-refresh is off again before the first
		// refresh started by the 15 setting finishes. The render count is then sampled and must
		// not move over a further half second.
		await cut.InvokeAsync(() => { Interval().Change("15"); Interval().Change("0"); });
		await Task.Delay(500);
		var renders = cut.RenderCount;
		await Task.Delay(500);
		Assert.Equal(renders, cut.RenderCount);

		Click(cut, "Pause");
		cut.WaitForAssertion(() => Assert.True(Engine.GetOutboundQueueStatus(queue.QueueID!).IsPaused));
		Click(cut, "Resume");
		cut.WaitForAssertion(() => Assert.False(Engine.GetOutboundQueueStatus(queue.QueueID!).IsPaused));

		// Requeue opens a confirmation that the second click accepts. The engine then reports no
		// errors, and with the error filter still selected the list is empty.
		Click(cut, "Requeue");
		Click(cut, "Requeue all entries");
		cut.WaitForAssertion(() => Assert.Equal(0, Engine.GetOutboundQueueStatus(queue.QueueID!).ErrorCount));
		cut.WaitForAssertion(() => Assert.Contains("No entries to display.", cut.Markup));
	}
}
