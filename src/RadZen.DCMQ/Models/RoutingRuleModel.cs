using System.ComponentModel.DataAnnotations;

namespace RadZen.DCMQ.Models;

/// <summary>
/// How a routing rule filter compares a tag's value with its filter string.
/// </summary>
public enum RoutingRuleFilterOp
{
	Eq,
	Ne,
	Match,
	NMatch,
	Gt,
	Gte,
	Lt
}

/// <summary>
/// Routes the images that match its AE titles, modality and filters to a queue.
/// </summary>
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

/// <summary>
/// One filter of a routing rule on a DICOM tag.
/// </summary>
public class RoutingRuleFilterModel
{
	public Guid Id { get; set; }
	public string RoutingRuleId { get; set; } = null!;
	[Required(ErrorMessage = "Enter a DICOM tag name.")]
	public string? TagName { get; set; }
	public RoutingRuleFilterOp Op { get; set; }
	public string? FilterString { get; set; }
}
