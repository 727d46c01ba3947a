using RadZen.Common.StartUp;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine;

public interface IDCMQEngine : IServiceEngine
{
	OutboundQueueStatusModel GetOutboundQueueStatus(string queueID);
	void PauseQueueProcessor(string queueID, bool pause);
	Task<List<QueueDefinitionModel>> ListQueueDefinitions();
	Task<QueueDefinitionModel?> GetQueueDefinition(string queueID);
	Task<QueueDefinitionModel> ReconfigureQueue(QueueDefinitionModel definition);
	Task RemoveQueue(string queueID);
}
