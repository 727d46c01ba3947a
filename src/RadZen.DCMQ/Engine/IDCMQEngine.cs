using RadZen.Common.StartUp;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine;

/// <summary>
/// The queue engine: the queue definitions and one queue processor per queue.
/// </summary>
public interface IDCMQEngine : IServiceEngine
{
	/// <summary>
	/// Gets the processor state of a queue and the counts of its entries.
	/// </summary>
	OutboundQueueStatusModel GetOutboundQueueStatus(string queueID);

	/// <summary>
	/// Pauses or resumes the processor of a queue.
	/// </summary>
	void PauseQueueProcessor(string queueID, bool pause);

	/// <summary>
	/// Lists the queue definitions by name.
	/// </summary>
	Task<List<QueueDefinitionModel>> ListQueueDefinitions();

	/// <summary>
	/// Gets a queue definition, or null when there is none with that ID.
	/// </summary>
	Task<QueueDefinitionModel?> GetQueueDefinition(string queueID);

	/// <summary>
	/// Creates or updates a queue definition and starts its processor.
	/// </summary>
	Task<QueueDefinitionModel> ReconfigureQueue(QueueDefinitionModel definition);

	/// <summary>
	/// Removes a queue with its entries and routing rules, and stops its processor.
	/// </summary>
	Task RemoveQueue(string queueID);
}
