namespace RadZen.DCMQ.Models;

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
