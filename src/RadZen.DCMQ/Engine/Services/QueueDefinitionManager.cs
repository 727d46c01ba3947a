using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine.Services;

/// <summary>
/// Reads the queue definitions.
/// </summary>
public class QueueDefinitionManager : ApplicationDbService
{
	public QueueDefinitionManager(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration)
		: base(options, configuration)
	{
	}

	/// <summary>
	/// Lists the queue definitions by name.
	/// </summary>
	public async Task<List<QueueDefinitionModel>> ListQueueDefinitions()
	{
		using var db = Db();
		return await db.QueueDefinitions.OrderBy(q => q.Name).ToListAsync();
	}
}
