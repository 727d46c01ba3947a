using System.ComponentModel.DataAnnotations;

namespace RadZen.DCMQ.Models;

public enum RoutingRuleFilterOp { Eq, Ne, Match, NMatch, Gt, Gte, Lt }

public class RoutingRuleModel
{
	public string RuleID { get; set; } = Guid.NewGuid().ToString();
	public string? SourceAETitle { get; set; }
	public string? DestAETitle { get; set; }
	public string? Modality { get; set; }
	[Required(ErrorMessage = "Select a queue.")]
	public string? QueueID { get; set; }
	public List<RoutingRuleFilterModel> Filters { get; set; } = new();
}

public class RoutingRuleFilterModel
{
	public Guid Id { get; set; }
	public string RoutingRuleId { get; set; } = null!;
	[Required(ErrorMessage = "Enter a DICOM tag name.")]
	public string? TagName { get; set; }
	public RoutingRuleFilterOp Op { get; set; }
	public string? FilterString { get; set; }
}
