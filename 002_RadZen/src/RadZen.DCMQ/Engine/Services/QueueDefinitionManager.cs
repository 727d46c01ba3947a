using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine.Services;

public class QueueDefinitionManager(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration) : ApplicationDbService(options, configuration)
{
	public async Task<List<QueueDefinitionModel>> ListQueueDefinitions()
	{
		using var db = Db();
		return await db.QueueDefinitions.OrderBy(q => q.Name).ToListAsync();
	}
}
