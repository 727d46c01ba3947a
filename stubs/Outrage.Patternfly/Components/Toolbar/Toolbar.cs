// Stand-in for the Patternfly component library: a toolbar and its items.
using Microsoft.AspNetCore.Components;
using Outrage.Patternfly.Components.Utilities;

namespace Outrage.Patternfly.Components.Toolbar;

public class PatternflyToolbar : PatternflyBlock { protected override string Css => "pf-v5-c-toolbar pf-v5-c-toolbar__content"; }

public class PatternflyToolbarItem : PatternflyBlock
{
	[Parameter] public ToolbarItemType ItemType { get; set; }
	protected override string Css => ItemType == ToolbarItemType.SearchFilter ? "pf-v5-c-toolbar__item pf-m-search-filter" : "pf-v5-c-toolbar__item";
}
