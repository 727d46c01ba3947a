/*
 * Holds one queue's settings, with data-annotation rules for its name, remote AE title, remote
 * host, port and idle wait interval. The remote AE title, host and port are copied onto an entry
 * moved into this queue, and MaxRetries resets the RetriesLeft of an entry put back into it.
 */
using System.ComponentModel.DataAnnotations;
using RadZen.Common.DataTransform;

namespace RadZen.DCMQ.Models;

/// <summary>
/// A queue's settings: its name, the local and remote AE, TLS, data transforms and send performance.
/// </summary>
public class QueueDefinitionModel
{
	public string? QueueID { get; set; }
	[Required(ErrorMessage = "Enter a queue name.")]
	public string? Name { get; set; }
	public bool MasqueradeAETitle { get; set; }
	public string? LocalAETitle { get; set; }
	[Required(ErrorMessage = "Enter the remote AE title.")]
	public string? RemoteAETitle { get; set; }
	[Required(ErrorMessage = "Enter the remote host address.")]
	public string? RemoteHost { get; set; }
	[Range(1, 65535, ErrorMessage = "The port must be between 1 and 65535.")]
	public int RemotePort { get; set; } = 104;
	public bool RequireTLS { get; set; }
	public bool IgnoreSSLPolicyErrors { get; set; }
	public List<DataTransformRuleModel>? DataTransformRules { get; set; } = new();
	public int MinSendDurationSecs { get; set; }
	/// <summary>
	/// Three by default; requeueing one entry, or all failed ones in bulk, sets RetriesLeft to
	/// this, and when no definition is found the entry keeps its own count.
	/// </summary>
	public int MaxRetries { get; set; } = 3;
	[Range(500, 180000, ErrorMessage = "The idle wait interval must be between 500 and 180000 ms.")]
	public int IdleWaitIntervalMillisecs { get; set; } = 1000;
	public int IdleEchoIntervalSecs { get; set; }
	public string? TransmissionRate { get; set; }
	public int MaxAsyncOpsInvoked { get; set; } = 1;
	public int MaxAsyncOpsPerformed { get; set; } = 1;
	public int SendTimeoutSecs { get; set; } = 30;
	public int MaxPDVsPerPDU { get; set; } = 1;
	public bool EnableTCPNoDelay { get; set; }
}
