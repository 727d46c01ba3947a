using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine.Services;

public class RoutingRuleManager(DbContextOptions<ApplicationDbContext> options, IConfiguration configuration) : ApplicationDbService(options, configuration)
{
	public async Task<List<RoutingRuleModel>> ListRoutingRules()
	{
		using var db = Db();
		return await db.RoutingRules.Include(r => r.Filters).OrderBy(r => r.SourceAETitle).ThenBy(r => r.RuleID).ToListAsync();
	}

	// Creates or replaces the rule and its filters.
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

	public async Task DeleteRoutingRule(string ruleID)
	{
		using var db = Db();
		await db.RoutingRules.Where(r => r.RuleID == ruleID).ExecuteDeleteAsync();
	}
}
