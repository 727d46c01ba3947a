using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine;

/// <summary>
/// The queue engine: keeps one processor state per queue and reads and writes the queue definitions.
/// </summary>
public class DCMQEngine : ApplicationDbService, IDCMQEngine
{
	/// <summary>
	/// One processor state per queue; a queue with a state is running. No code sends entries to a
	/// remote node yet, so a processor never sees its destination down.
	/// </summary>
	private sealed class QueueProcessorState
	{
		public bool IsPaused;
	}

	private readonly QueueDefinitionManager queueDefinitionManager;
	private readonly ConcurrentDictionary<string, QueueProcessorState> processors = new();

	public DCMQEngine(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration, QueueDefinitionManager queueDefinitionManager)
		: base(options, configuration)
	{
		this.queueDefinitionManager = queueDefinitionManager;
	}

	/// <summary>
	/// Starts a processor for every stored queue.
	/// </summary>
	public async Task StartAsync(CancellationToken cancellationToken)
	{
		foreach (var queue in await ListQueueDefinitions())
		{
			processors.GetOrAdd(queue.QueueID!, _ => new());
		}
	}

	/// <summary>
	/// Gets the processor state of a queue and the counts of its failed, queued and recently sent entries.
	/// </summary>
	public OutboundQueueStatusModel GetOutboundQueueStatus(string queueID)
	{
		using var db = Db();
		var entries = db.QueueEntries.Where(e => e.QueueID == queueID);
		var since = DateTime.UtcNow.AddDays(-1);
		processors.TryGetValue(queueID, out var state);
		return new OutboundQueueStatusModel
		{
			QueueID = queueID,
			IsRunning = state != null,
			IsPaused = state?.IsPaused ?? false,
			RequireTLS = db.QueueDefinitions.Where(q => q.QueueID == queueID).Select(q => q.RequireTLS).FirstOrDefault(),
			ErrorCount = entries.Count(e => e.Status == QueueEntryStatus.Error),
			QueuedCount = entries.Count(e => e.Status == QueueEntryStatus.Queued),
			SentCount1Day = entries.Count(e => e.Status == QueueEntryStatus.Sent && e.SentDateTime >= since)
		};
	}

	/// <summary>
	/// Pauses or resumes the processor of a queue; a queue without a processor raises InvalidOperationException.
	/// </summary>
	public void PauseQueueProcessor(string queueID, bool pause)
	{
		if (!processors.TryGetValue(queueID, out var state))
		{
			throw new InvalidOperationException($"Queue {queueID} has no running processor.");
		}
		state.IsPaused = pause;
	}

	/// <summary>
	/// Lists the queue definitions by name.
	/// </summary>
	public Task<List<QueueDefinitionModel>> ListQueueDefinitions()
	{
		return queueDefinitionManager.ListQueueDefinitions();
	}

	/// <summary>
	/// Gets a queue definition, or null when there is none with that ID.
	/// </summary>
	public async Task<QueueDefinitionModel?> GetQueueDefinition(string queueID)
	{
		using var db = Db();
		return await db.QueueDefinitions.FindAsync(queueID);
	}

	/// <summary>
	/// Validates the definition, creates it (with a new ID when it has none) or updates it, and starts its
	/// processor when it has none.
	/// </summary>
	public async Task<QueueDefinitionModel> ReconfigureQueue(QueueDefinitionModel definition)
	{
		Validator.ValidateObject(definition, new ValidationContext(definition), true);
		using var db = Db();
		if (string.IsNullOrEmpty(definition.QueueID))
		{
			definition.QueueID = Guid.NewGuid().ToString();
		}
		if (await db.QueueDefinitions.AnyAsync(q => q.QueueID == definition.QueueID))
		{
			db.Update(definition);
		}
		else
		{
			db.Add(definition);
		}
		await db.SaveChangesAsync();
		processors.GetOrAdd(definition.QueueID, _ => new());
		return definition;
	}

	/// <summary>
	/// Removes a queue with its entries and routing rules in one transaction, then stops its processor.
	/// </summary>
	public async Task RemoveQueue(string queueID)
	{
		using var db = Db();
		using var transaction = await db.Database.BeginTransactionAsync();
		await db.QueueEntries.Where(e => e.QueueID == queueID).ExecuteDeleteAsync();
		await db.RoutingRules.Where(r => r.QueueID == queueID).ExecuteDeleteAsync();
		await db.QueueDefinitions.Where(q => q.QueueID == queueID).ExecuteDeleteAsync();
		await transaction.CommitAsync();
		processors.TryRemove(queueID, out _);
	}
}
