// Stand-in for the Patternfly component library: the action list and its buttons.
using Microsoft.AspNetCore.Components.Rendering;
using Outrage.Patternfly.Components.Button;
using Outrage.Patternfly.Components.Utilities;

namespace Outrage.Patternfly.Components.Actions;

public class PatternflyActionList : PatternflyBlock { protected override string Css => "pf-v5-c-action-list"; }

public class PatternflyAction : PatternflyButton
{
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "pf-v5-c-action-list__item");
		builder.AddContent(2, base.BuildRenderTree);
		builder.CloseElement();
	}
}
