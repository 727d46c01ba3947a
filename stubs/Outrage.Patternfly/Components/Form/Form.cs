// Stand-in for the Patternfly component library: form layout and inputs built on Blazor's forms.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Outrage.Patternfly.Components.Utilities;

namespace Outrage.Patternfly.Components.Form;

public class PatternflyForm : PatternflyBlock { protected override string Css => "pf-v5-c-form"; }

public class PatternflyInputText : InputText
{
	protected override void BuildRenderTree(RenderTreeBuilder builder) => PatternflyInput.Wrap(builder, base.BuildRenderTree);
}

public class PatternflyInputNumber<TValue> : InputNumber<TValue>
{
	protected override void BuildRenderTree(RenderTreeBuilder builder) => PatternflyInput.Wrap(builder, base.BuildRenderTree);
}

public class PatternflyValidationMessage<TValue> : ValidationMessage<TValue>
{
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "pf-v5-c-form__helper-text pf-v5-u-danger-color-100");
		builder.AddContent(2, base.BuildRenderTree);
		builder.CloseElement();
	}
}

public class PatternflyValidationSummary : ValidationSummary
{
	[Parameter] public string? Class { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "pf-v5-u-danger-color-100 " + Class);
		builder.AddContent(2, base.BuildRenderTree);
		builder.CloseElement();
	}
}

static class PatternflyInput
{
	public static void Wrap(RenderTreeBuilder builder, RenderFragment input)
	{
		builder.OpenElement(0, "span");
		builder.AddAttribute(1, "class", "pf-v5-c-form-control");
		builder.AddContent(2, input);
		builder.CloseElement();
	}
}
