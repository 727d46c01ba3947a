namespace RadZen.DCMQ.Models;

/// <summary>
/// The state of a queue's processor and the counts of its failed, queued and recently sent entries.
/// </summary>
public class OutboundQueueStatusModel
{
	public string? QueueID { get; set; }
	public bool IsRunning { get; set; }
	public bool IsPaused { get; set; }
	public bool IsDestinationDown { get; set; }
	public bool RequireTLS { get; set; }
	public int ErrorCount { get; set; }
	public int QueuedCount { get; set; }
	public int SentCount1Day { get; set; }
}
