using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine;

public class DCMQEngine(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration, QueueDefinitionManager queueDefinitionManager)
	: ApplicationDbService(options, configuration), IDCMQEngine
{
	// One processor state per queue; a queue with a state is running. No code sends entries to a
	// remote node yet, so a processor never sees its destination down.
	private sealed class QueueProcessorState
	{
		public bool IsPaused;
	}

	private readonly ConcurrentDictionary<string, QueueProcessorState> processors = new();

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		foreach (var queue in await ListQueueDefinitions())
			processors.GetOrAdd(queue.QueueID!, _ => new());
	}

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

	public void PauseQueueProcessor(string queueID, bool pause)
	{
		if (!processors.TryGetValue(queueID, out var state))
			throw new InvalidOperationException($"Queue {queueID} has no running processor.");
		state.IsPaused = pause;
	}

	public Task<List<QueueDefinitionModel>> ListQueueDefinitions() => queueDefinitionManager.ListQueueDefinitions();

	public async Task<QueueDefinitionModel?> GetQueueDefinition(string queueID)
	{
		using var db = Db();
		return await db.QueueDefinitions.FindAsync(queueID);
	}

	public async Task<QueueDefinitionModel> ReconfigureQueue(QueueDefinitionModel definition)
	{
		Validator.ValidateObject(definition, new ValidationContext(definition), true);
		using var db = Db();
		if (string.IsNullOrEmpty(definition.QueueID))
			definition.QueueID = Guid.NewGuid().ToString();
		if (await db.QueueDefinitions.AnyAsync(q => q.QueueID == definition.QueueID))
			db.Update(definition);
		else
			db.Add(definition);
		await db.SaveChangesAsync();
		processors.GetOrAdd(definition.QueueID, _ => new());
		return definition;
	}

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
