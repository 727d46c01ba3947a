// Stand-in for the Patternfly component library: a description list of term/description pairs.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Outrage.Patternfly.Components.Utilities;

namespace Outrage.Patternfly.Components.DescriptionList;

public class PatternflyDescriptionList : PatternflyBlock { protected override string Tag => "dl"; protected override string Css => "pf-v5-c-description-list pf-m-horizontal"; }

public class PatternflyDescriptionItem : ComponentBase
{
	[Parameter] public RenderFragment? Term { get; set; }
	[Parameter] public RenderFragment? Description { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "pf-v5-c-description-list__group");
		builder.OpenElement(2, "dt");
		builder.AddAttribute(3, "class", "pf-v5-c-description-list__term");
		builder.AddContent(4, Term);
		builder.CloseElement();
		builder.OpenElement(5, "dd");
		builder.AddAttribute(6, "class", "pf-v5-c-description-list__description");
		builder.AddContent(7, Description);
		builder.CloseElement();
		builder.CloseElement();
	}
}
