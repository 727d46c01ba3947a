using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine.Services;

/// <summary>
/// Lists, saves and deletes the routing rules with their filters.
/// </summary>
public class RoutingRuleManager : ApplicationDbService
{
	public RoutingRuleManager(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration)
		: base(options, configuration)
	{
	}

	/// <summary>
	/// Lists the routing rules with their filters, by source AE title.
	/// </summary>
	public async Task<List<RoutingRuleModel>> ListRoutingRules()
	{
		using var db = Db();
		return await db.RoutingRules.Include(r => r.Filters).OrderBy(r => r.SourceAETitle).ThenBy(r => r.RuleID).ToListAsync();
	}

	/// <summary>
	/// Creates or replaces the rule and its filters; a rule or filter that fails validation raises ValidationException.
	/// </summary>
	public async Task<RoutingRuleModel> SaveRoutingRule(RoutingRuleModel rule)
	{
		Validator.ValidateObject(rule, new ValidationContext(rule), true);
		foreach (var filter in rule.Filters)
		{
			Validator.ValidateObject(filter, new ValidationContext(filter), true);
			filter.RoutingRuleId = rule.RuleID;
		}
		using var db = Db();
		using var transaction = await db.Database.BeginTransactionAsync();
		await db.RoutingRules.Where(r => r.RuleID == rule.RuleID).ExecuteDeleteAsync();
		db.Add(rule);
		await db.SaveChangesAsync();
		await transaction.CommitAsync();
		return rule;
	}

	/// <summary>
	/// Deletes a routing rule with its filters.
	/// </summary>
	public async Task DeleteRoutingRule(string ruleID)
	{
		using var db = Db();
		await db.RoutingRules.Where(r => r.RuleID == ruleID).ExecuteDeleteAsync();
	}
}
