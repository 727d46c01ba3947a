// Stand-in for the RadZen.Common.DataTransform library: the rule model and actions a queue's data transforms use.
namespace RadZen.Common.DataTransform;

public class DataTransformRuleModel
{
	public string RuleID { get; set; } = Guid.NewGuid().ToString();
	public string? TagPath { get; set; }
	public string? TagName { get; set; }
	public string? ActionName { get; set; }
	public string? Value { get; set; }
}

public enum DicomDataTransformAction
{
	UpsertWithFixedTextValue,
	UpsertWithRandomTextValue,
	UpsertWithppDeIdentifiedTextValue,
	UpsertWithCleanedTextValue,
	AsPatientNameAnonymizedValue,
	AsRoundedDateValue,
	AsPseudoDateValue,
	AsPseudoIDValue,
	DropElement,
	AsPseudoUIDValue
}
