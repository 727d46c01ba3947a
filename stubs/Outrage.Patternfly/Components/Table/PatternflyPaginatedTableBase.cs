// Stand-in for the Patternfly component library: paging state and loading of the paginated table.
using Microsoft.AspNetCore.Components;
using Outrage.Patternfly.Models;

namespace Outrage.Patternfly.Components.Table;

// Abstract so that markup resolves to PatternflyPaginatedTable<TItem> (string row keys), whose TItem
// Razor can infer from an OnLoadItems method alone.
public abstract class PatternflyPaginatedTable<TItem, TKey> : ComponentBase
{
	protected int pageNo = 1, total;
	protected IEnumerable<TItem> items = [];
	bool loaded;

	[Parameter] public Func<DataPageLoadArgs<TKey>, Task<DataPageLoadResult<TItem>>>? OnLoadItems { get; set; }
	[Parameter] public int DefaultPageSize { get; set; } = 10;
	[Parameter] public bool Compact { get; set; }
	[Parameter] public RenderFragment? Columns { get; set; }
	[Parameter] public RenderFragment<TItem>? RowTemplate { get; set; }
	[Parameter] public RenderFragment? ToolbarItems { get; set; }
	[Parameter] public RenderFragment? NoItemsMessage { get; set; }

	protected int Pages => Math.Max(1, (total + DefaultPageSize - 1) / DefaultPageSize);

	protected override async Task OnParametersSetAsync()
	{
		if (!loaded) await Load();
	}

	// Reloads the current page, or the first one when resetPage is set.
	public async Task Refresh(bool resetPage)
	{
		if (resetPage) pageNo = 1;
		await Load();
		await InvokeAsync(StateHasChanged);
	}

	protected Task GoTo(int page)
	{
		pageNo = page;
		return Load();
	}

	async Task Load()
	{
		loaded = true;
		if (OnLoadItems == null) return;
		var result = await OnLoadItems(new DataPageLoadArgs<TKey> { Page = pageNo, PageSize = DefaultPageSize });
		items = result.Items ?? [];
		total = result.TotalRecords;
		// A filter can leave fewer pages than the current one: show the last page instead.
		if (pageNo > Pages) await GoTo(Pages);
	}
}
