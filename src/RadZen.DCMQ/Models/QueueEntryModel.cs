using RadZen.Common.Storage.Models;

namespace RadZen.DCMQ.Models;

/// <summary>
/// The priorities of a queue entry.
/// </summary>
public enum QueuePriority
{
	Low,
	Medium,
	High
}

/// <summary>
/// The statuses of a queue entry.
/// </summary>
public static class QueueEntryStatus
{
	public const string Queued = "Queued";
	public const string InProgress = "InProgress";
	public const string Sent = "Sent";
	public const string Error = "Error";
}

/// <summary>
/// A stored DICOM file waiting in a queue (or unassigned) to be sent to a remote node.
/// </summary>
public class QueueEntryModel : IStoredFile
{
	public string QueueEntryID { get; set; } = Guid.NewGuid().ToString();
	// Null for an unassigned ("orphan") entry.
	public string? QueueID { get; set; }
	// The stored DICOM file, relative to the storage folder.
	public string? FilePath { get; set; }
	public string? PatientName { get; set; }
	public string? PatientID { get; set; }
	public string? Modality { get; set; }
	public string? SOPClassName { get; set; }
	public string? StudyID { get; set; }
	public string? StudyUID { get; set; }
	public string? InstanceUID { get; set; }
	public string? TransferSyntaxName { get; set; }
	public string? TransferSyntaxUID { get; set; }
	public long FileSize { get; set; }
	public string? SourceAETitle { get; set; }
	public string? SourceHost { get; set; }
	public string? DestAETitle { get; set; }
	public string? DestHost { get; set; }
	public int DestPort { get; set; }
	public string Priority { get; set; } = nameof(QueuePriority.Medium);
	public string Status { get; set; } = QueueEntryStatus.Queued;
	public string? ErrorMessage { get; set; }
	public int RetriesLeft { get; set; }
	public DateTime? ReceivedDateTime { get; set; }
	public DateTime? SentDateTime { get; set; }
	public long SendDuration { get; set; }
}

/// <summary>
/// A number of queue entries.
/// </summary>
public class QueueEntryCountModel
{
	public int EntryCount { get; set; }
}

/// <summary>
/// The arguments of an action on one queue entry: the new priority, or the queue to move it to.
/// </summary>
public class ManageQueueEntryModel
{
	public string? Priority { get; set; }
	public string? TargetQueueID { get; set; }
}
