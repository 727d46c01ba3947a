namespace RadZen.DCMQ.Common.Data;

public class PagedList<T>
{
	public List<T> Items { get; set; } = new();
	// The number of records matching the query over all pages.
	public int RecordCount { get; set; }
}
