using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RadZen.Common.DataTransform;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Database.Services;

public class ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration) : DbContext(options)
{
	public const string ConnectionStringName = "ApplicationDb";

	public DbSet<QueueDefinitionModel> QueueDefinitions => Set<QueueDefinitionModel>();
	public DbSet<RoutingRuleModel> RoutingRules => Set<RoutingRuleModel>();
	public DbSet<QueueEntryModel> QueueEntries => Set<QueueEntryModel>();

	protected override void OnConfiguring(DbContextOptionsBuilder builder)
	{
		if (!builder.IsConfigured)
			builder.UseNpgsql(configuration.GetConnectionString(ConnectionStringName));
	}

	protected override void OnModelCreating(ModelBuilder model)
	{
		model.Entity<QueueDefinitionModel>(e =>
		{
			e.HasKey(q => q.QueueID);
			e.Property(q => q.DataTransformRules).HasConversion(
				v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
				v => JsonSerializer.Deserialize<List<DataTransformRuleModel>>(v, (JsonSerializerOptions?)null));
		});
		model.Entity<RoutingRuleModel>(e =>
		{
			e.HasKey(r => r.RuleID);
			e.HasMany(r => r.Filters).WithOne().HasForeignKey(f => f.RoutingRuleId);
		});
		model.Entity<RoutingRuleFilterModel>(e =>
		{
			e.ToTable("RoutingRuleFilters");
			e.Property(f => f.Op).HasConversion<string>();
		});
		model.Entity<QueueEntryModel>(e =>
		{
			e.HasKey(q => q.QueueEntryID);
			e.HasIndex(q => new { q.QueueID, q.Status });
		});
	}
}

// Base of the singleton services: each call works on its own short-lived context.
public abstract class ApplicationDbService(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration)
{
	protected ApplicationDbContext Db() => new(options, configuration);
}
