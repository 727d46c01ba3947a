// Stand-in for the RadZen common UI library: option lists of the queue configuration selects.
namespace RadZen.Common.UI;

public class ConfigurationSelectItems
{
	static List<KeyValuePair<int, string>> Items(string unit, params int[] values) =>
		values.Select(v => new KeyValuePair<int, string>(v, v == 0 ? "None" : $"{v}{unit}")).ToList();

	public List<KeyValuePair<int, string>> MinSendDurationItems { get; } = Items(" s", 0, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600);
	public List<KeyValuePair<int, string>> MaxRetriesItems { get; } = Items("", 0, 1, 2, 3, 5, 10, 20, 50, 100);
	public List<KeyValuePair<int, string>> MaxAsyncOpsItems { get; } = Items("", 1, 2, 4, 8, 16);
	public List<KeyValuePair<int, string>> SendTimeOutItems { get; } = Items(" s", 10, 30, 60, 120, 300, 600);
	public List<KeyValuePair<int, string>> MaxPDVsPerPDUItems { get; } = Items("", 0, 1, 2, 4, 8, 16);

	// Keys are bytes per second as text; the empty key means no limit.
	public List<KeyValuePair<string, string>> MaxTransmissionRateItems { get; } =
		new[] { ("", "Unlimited"), ("131072", "128 KB/s"), ("524288", "512 KB/s"), ("1048576", "1 MB/s"), ("10485760", "10 MB/s") }
			.Select(p => new KeyValuePair<string, string>(p.Item1, p.Item2)).ToList();
}
