// Stand-in for the Patternfly component library: base of the components that render one element around their content.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Outrage.Patternfly.Components.Utilities;

public abstract class PatternflyBlock : ComponentBase
{
	[Parameter] public RenderFragment? ChildContent { get; set; }
	[Parameter] public string? Class { get; set; }
	[Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? Attributes { get; set; }
	protected virtual string Tag => "div";
	protected abstract string Css { get; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, Tag);
		builder.AddMultipleAttributes(1, Attributes);
		builder.AddAttribute(2, "class", string.Join(" ", Css, Class, Attributes?.GetValueOrDefault("class")).Trim());
		builder.AddContent(3, ChildContent);
		builder.CloseElement();
	}
}
