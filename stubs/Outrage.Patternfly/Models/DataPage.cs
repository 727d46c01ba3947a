// Stand-in for the Patternfly component library: the page request and page result of the paginated table.
namespace Outrage.Patternfly.Models;

public class DataPageLoadArgs<TKey>
{
	public int Page { get; set; }
	public int PageSize { get; set; }
	public int StartRecord => (Page - 1) * PageSize;
}

public class DataPageLoadResult<T>
{
	public int Page { get; set; }
	public int PageSize { get; set; }
	public IEnumerable<T> Items { get; set; } = [];
	public int TotalRecords { get; set; }
}
