// Stand-in for the RadZen.Common status cards' base: refreshes the card's state on a timer.
using Microsoft.AspNetCore.Components;

namespace RadZen.Common.Status;

public abstract class RefreshingCard : ComponentBase, IDisposable
{
	Timer? timer;
	protected abstract TimeSpan Interval { get; }
	protected abstract Task Refresh();

	protected override async Task OnInitializedAsync()
	{
		await Refresh();
		timer = new Timer(_ => InvokeAsync(async () => { await Refresh(); StateHasChanged(); }), null, Interval, Interval);
	}

	public void Dispose() => timer?.Dispose();
}
