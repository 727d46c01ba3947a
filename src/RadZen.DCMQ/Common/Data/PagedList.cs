namespace RadZen.DCMQ.Common.Data;

/// <summary>
/// One page of the items a query found, with the number of records it found over all pages.
/// </summary>
public class PagedList<T>
{
	public List<T> Items { get; set; } = new();
	// The number of records matching the query over all pages.
	public int RecordCount { get; set; }
}
