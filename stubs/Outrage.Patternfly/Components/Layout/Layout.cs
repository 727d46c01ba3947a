// Stand-in for the Patternfly component library: layouts (stack, flex) and headings.
using Microsoft.AspNetCore.Components;
using Outrage.Patternfly.Components.Utilities;

namespace Outrage.Patternfly.Components.Layout;

public class PatternflyStack : PatternflyBlock
{
	[Parameter] public bool Gutter { get; set; }
	protected override string Css => Gutter ? "pf-v5-l-stack pf-m-gutter" : "pf-v5-l-stack";
}

public class PatternflyStackItem : PatternflyBlock { protected override string Css => "pf-v5-l-stack__item"; }

public class PatternflyFlex : PatternflyBlock { protected override string Css => "pf-v5-l-flex"; }

public class PatternflyFlexItem : PatternflyBlock
{
	[Parameter] public bool Grow { get; set; }
	protected override string Css => Grow ? "pf-v5-l-flex__item pf-m-grow" : "pf-v5-l-flex__item";
}

public class PatternflyH1 : PatternflyBlock { protected override string Tag => "h1"; protected override string Css => "pf-v5-c-title pf-m-2xl"; }

public class PatternflyH2 : PatternflyBlock { protected override string Tag => "h2"; protected override string Css => "pf-v5-c-title pf-m-xl"; }
