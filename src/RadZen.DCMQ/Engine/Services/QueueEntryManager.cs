using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using RadZen.Common.SecureTokens;
using RadZen.Common.SecureTokens.OptionModels;
using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine.Services;

/// <summary>
/// Lists and manages the entries of a queue, or the unassigned ("orphan") entries, and issues image tokens for them.
/// </summary>
public class QueueEntryManager : ApplicationDbService
{
	private readonly IOptions<ImageTokenOptions> imageTokenOptions;

	public QueueEntryManager(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration, IOptions<ImageTokenOptions> imageTokenOptions)
		: base(options, configuration)
	{
		this.imageTokenOptions = imageTokenOptions;
	}

	// "orphan" (or null) selects the entries that belong to no queue.
	private static IQueryable<QueueEntryModel> InQueue(ApplicationDbContext db, string? queueID)
	{
		if (queueID is null or "orphan")
		{
			return db.QueueEntries.Where(e => e.QueueID == null);
		}
		return db.QueueEntries.Where(e => e.QueueID == queueID);
	}

	/// <summary>
	/// Lists one page of a queue's entries, newest first, with any of the given statuses (any case) and matching the
	/// search text in the patient, study or AE title fields; the page carries the count over all pages.
	/// </summary>
	public async Task<PagedList<QueueEntryModel>> ListQueueEntries(string queueID, string[]? statuses, int start, int pageSize, string? search)
	{
		using var db = Db();
		var query = InQueue(db, queueID);
		if (statuses?.Length > 0)
		{
			var wanted = statuses.Select(s => s.ToLower()).ToList();
			query = query.Where(e => wanted.Contains(e.Status.ToLower()));
		}
		if (!string.IsNullOrWhiteSpace(search))
		{
			var p = $"%{search.Trim()}%";
			query = query.Where(e => EF.Functions.ILike(e.PatientName, p) || EF.Functions.ILike(e.PatientID, p)
				|| EF.Functions.ILike(e.StudyID, p) || EF.Functions.ILike(e.StudyUID, p)
				|| EF.Functions.ILike(e.SourceAETitle, p) || EF.Functions.ILike(e.DestAETitle, p));
		}
		return new PagedList<QueueEntryModel>
		{
			RecordCount = await query.CountAsync(),
			Items = await query.OrderByDescending(e => e.ReceivedDateTime).ThenBy(e => e.QueueEntryID).Skip(start).Take(pageSize).ToListAsync()
		};
	}

	/// <summary>
	/// Requeues, cancels, reprioritizes or moves one entry of a queue. An unknown entry or target queue raises
	/// KeyNotFoundException, an unknown action ArgumentException.
	/// </summary>
	public async Task ManageQueueEntry(string queueID, string entryID, string action, ManageQueueEntryModel model)
	{
		using var db = Db();
		var entry = await InQueue(db, queueID).SingleOrDefaultAsync(e => e.QueueEntryID == entryID)
			?? throw new KeyNotFoundException($"Queue entry {entryID} not found.");
		switch (action)
		{
			case "requeue":
				Requeue(entry, await db.QueueDefinitions.FirstOrDefaultAsync(q => q.QueueID == entry.QueueID));
				break;
			case "cancel":
				db.Remove(entry);
				break;
			case "reprioritize":
				entry.Priority = Enum.Parse<QueuePriority>(model.Priority!, true).ToString();
				break;
			case "move":
				var target = await db.QueueDefinitions.FirstOrDefaultAsync(q => q.QueueID == model.TargetQueueID)
					?? throw new KeyNotFoundException($"Queue {model.TargetQueueID} not found.");
				entry.QueueID = target.QueueID;
				entry.DestAETitle = target.RemoteAETitle;
				entry.DestHost = target.RemoteHost;
				entry.DestPort = target.RemotePort;
				Requeue(entry, target);
				break;
			default:
				throw new ArgumentException($"Unknown queue entry action: {action}");
		}
		await db.SaveChangesAsync();
	}

	private static void Requeue(QueueEntryModel entry, QueueDefinitionModel? queue)
	{
		entry.Status = QueueEntryStatus.Queued;
		entry.ErrorMessage = null;
		entry.RetriesLeft = queue?.MaxRetries ?? entry.RetriesLeft;
	}

	/// <summary>
	/// Cancels (removes) the queued and failed entries of a queue, or every unassigned entry; returns how many.
	/// </summary>
	public async Task<int> CancelAllEntries(string queueID)
	{
		using var db = Db();
		var query = InQueue(db, queueID);
		if (queueID != "orphan")
		{
			query = query.Where(e => e.Status == QueueEntryStatus.Queued || e.Status == QueueEntryStatus.Error);
		}
		return await query.ExecuteDeleteAsync();
	}

	/// <summary>
	/// Puts the failed entries of a queue (or the unassigned ones) back in the queue; returns how many.
	/// </summary>
	public async Task<int> RequeueAllEntries(string queueID)
	{
		using var db = Db();
		var retries = await db.QueueDefinitions.Where(q => q.QueueID == queueID).Select(q => (int?)q.MaxRetries).FirstOrDefaultAsync();
		return await InQueue(db, queueID).Where(e => e.Status == QueueEntryStatus.Error).ExecuteUpdateAsync(s => s
			.SetProperty(e => e.Status, QueueEntryStatus.Queued)
			.SetProperty(e => e.ErrorMessage, (string?)null)
			.SetProperty(e => e.RetriesLeft, e => retries ?? e.RetriesLeft));
	}

	/// <summary>
	/// Counts the unassigned entries.
	/// </summary>
	public async Task<QueueEntryCountModel> GetOrphanEntryCount()
	{
		using var db = Db();
		return new QueueEntryCountModel { EntryCount = await InQueue(db, null).CountAsync() };
	}

	/// <summary>
	/// Gets an entry of a queue (null or "orphan" for the unassigned ones), or null when it has none with that ID.
	/// </summary>
	public async Task<QueueEntryModel?> GetQueueEntry(string? queueID, string entryID)
	{
		using var db = Db();
		return await InQueue(db, queueID).SingleOrDefaultAsync(e => e.QueueEntryID == entryID);
	}

	/// <summary>
	/// Issues the signed token of the image viewer's URL for an entry of a queue.
	/// </summary>
	public SecureToken GetImageToken(string queueID, string entryID)
	{
		return new SecureTokenService(imageTokenOptions.Value).IssueToken(new Dictionary<string, string>
		{
			["http://dcmq.example/entryid"] = entryID,
			["http://dcmq.example/queueid"] = queueID
		});
	}
}
