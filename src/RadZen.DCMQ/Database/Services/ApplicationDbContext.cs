/*
 * Maps queue definitions, routing rules with their filters, and queue entries onto PostgreSQL
 * through EF Core. A queue's DataTransformRules list is stored as one JSON text column. Filters go
 * to their own table, keyed to their rule, with Op saved by name. Queue entries are indexed on
 * queue and status together. The base class gives singleton services a new context for each call
 * from the shared options.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RadZen.Common.DataTransform;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Database.Services;

/// <summary>
/// The application's queues, routing rules and queue entries in PostgreSQL.
/// </summary>
public class ApplicationDbContext : DbContext
{
	public const string ConnectionStringName = "ApplicationDb";

	private readonly IConfiguration configuration;

	public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration)
		: base(options)
	{
		this.configuration = configuration;
	}

	public DbSet<QueueDefinitionModel> QueueDefinitions => Set<QueueDefinitionModel>();
	public DbSet<RoutingRuleModel> RoutingRules => Set<RoutingRuleModel>();
	public DbSet<QueueEntryModel> QueueEntries => Set<QueueEntryModel>();

	protected override void OnConfiguring(DbContextOptionsBuilder builder)
	{
		// The configuration's connection string is a fallback used only when the options did not
		// already set a provider.
		if (!builder.IsConfigured)
		{
			builder.UseNpgsql(configuration.GetConnectionString(ConnectionStringName));
		}
	}

	protected override void OnModelCreating(ModelBuilder model)
	{
		model.Entity<QueueDefinitionModel>(e =>
		{
			e.HasKey(q => q.QueueID);
			// Both directions use the default serializer settings, so stored text and reads stay
			// in step.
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
			// Op is stored by member name, so renaming an enum member breaks existing rows.
			e.Property(f => f.Op).HasConversion<string>();
		});
		model.Entity<QueueEntryModel>(e =>
		{
			e.HasKey(q => q.QueueEntryID);
			// The composite index serves lookups that filter by queue and then by status.
			e.HasIndex(q => new { q.QueueID, q.Status });
		});
	}
}

/// <summary>
/// Base of the singleton services: each call works on its own short-lived context.
/// </summary>
public abstract class ApplicationDbService
{
	private readonly DbContextOptions<ApplicationDbContext> options;
	private readonly IConfiguration configuration;

	protected ApplicationDbService(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration)
	{
		this.options = options;
		this.configuration = configuration;
	}

	/// <summary>
	/// The caller disposes each context. Because every call gets a new one, no tracked entities are
	/// shared between calls or threads.
	/// </summary>
	protected ApplicationDbContext Db()
	{
		return new ApplicationDbContext(options, configuration);
	}
}
