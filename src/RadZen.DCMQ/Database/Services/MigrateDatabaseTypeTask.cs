using LiteDB;
using Microsoft.EntityFrameworkCore;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Database.Services;

/// <summary>
/// Copies the application data between database types. The LiteDB source holds the collections
/// "queuedefinitions" (QueueDefinitionModel), "routingrules" (RoutingRuleModel, filters embedded)
/// and "queueentries" (QueueEntryModel).
/// </summary>
public class MigrateDatabaseTypeTask
{
	private readonly Serilog.ILogger logger;
	private readonly string fromType;
	private readonly string fromConnectionString;
	private readonly string toType;
	private readonly string toConnectionString;

	public MigrateDatabaseTypeTask(Serilog.ILogger logger, string fromType, string fromConnectionString, string toType, string toConnectionString)
	{
		this.logger = logger;
		this.fromType = fromType;
		this.fromConnectionString = fromConnectionString;
		this.toType = toType;
		this.toConnectionString = toConnectionString;
	}

	/// <summary>
	/// Copies the queues, routing rules and queue entries from a LiteDB file into PostgreSQL, creating the target
	/// tables first; any other pair of types is logged as not supported and copies nothing.
	/// </summary>
	public void MigrateApplicationDb()
	{
		if (!fromType.Equals("litedb", StringComparison.OrdinalIgnoreCase) || !toType.Equals("postgres", StringComparison.OrdinalIgnoreCase))
		{
			logger.Error("Migrating the application database from {FromType} to {ToType} is not supported.", fromType, toType);
			return;
		}
		using var source = new LiteDatabase(fromConnectionString);
		using var db = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(toConnectionString).Options, null!);
		db.Database.EnsureCreated();
		var queues = source.GetCollection<QueueDefinitionModel>("queuedefinitions").FindAll().ToList();
		var rules = source.GetCollection<RoutingRuleModel>("routingrules").FindAll().ToList();
		var entries = source.GetCollection<QueueEntryModel>("queueentries").FindAll().ToList();
		// LiteDB hands dates back as local time; PostgreSQL takes UTC only.
		foreach (var e in entries)
		{
			e.ReceivedDateTime = e.ReceivedDateTime?.ToUniversalTime();
			e.SentDateTime = e.SentDateTime?.ToUniversalTime();
		}
		db.AddRange(queues);
		db.AddRange(rules);
		db.AddRange(entries);
		db.SaveChanges();
		logger.Information("Copied {Queues} queues, {Rules} routing rules and {Entries} queue entries.", queues.Count, rules.Count, entries.Count);
	}
}
