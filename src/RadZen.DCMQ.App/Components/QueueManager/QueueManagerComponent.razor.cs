/*
 * Code-behind for a Blazor page that lists the entries of one queue in a paginated table, filtered
 * by status and search text. From there the user can act on entries, view their images and pause
 * or resume the queue. OnParametersSetAsync resolves the queue definition and status, then Refresh
 * re-reads the status and asks the table to reload, which calls back into LoadItems. The status
 * filter, search text and refresh interval are shared fields read on every reload. An optional
 * polling loop repeats Refresh until its token is cancelled, and the ID "orphan" stands for
 * entries with no queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Humanizer;
using Humanizer.Bytes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Outrage.EventBus;
using Outrage.Patternfly.Components.Actions;
using Outrage.Patternfly.Components.Alert;
using Outrage.Patternfly.Components.Button;
using Outrage.Patternfly.Components.Label;
using Outrage.Patternfly.Components.Layout;
using Outrage.Patternfly.Components.Page;
using Outrage.Patternfly.Components.Select;
using Outrage.Patternfly.Components.Table;
using Outrage.Patternfly.Components.Toolbar;
using Outrage.Patternfly.Components.Utilities;
using Outrage.Patternfly.Components.Utilities.Enumerations;
using Outrage.Patternfly.Models;
using RadZen.Common.UI.Components;
using RadZen.DCMQ.App.Messages;
using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Engine;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.App.Components.QueueManager;

public partial class QueueManagerComponent
{
	[Parameter, EditorRequired]
	public string? QueueID { get; set; }

	[Inject] protected ILogger<QueueManagerComponent> Logger { get; set; }
	[Inject] protected NavigationManager NavigationManager { get; set; }

	[Inject] protected QueueEntryManager EntryManager { get; set; } = null!;
	[Inject] protected QueueDefinitionManager QueueDefinitionManager { get; set; } = null!;
	[Inject] protected IDCMQEngine Engine { get; set; } = null!;

	/// <summary>
	/// Keys are the values stored in statusFilter; LoadItems treats "all" as no status restriction.
	/// </summary>
	private readonly IEnumerable<KeyValuePair<string, string>> statusFilterItems = new List<KeyValuePair<string, string>>
	{
		new("all", "All entries"),
		new("queued", "Active entries"),
		new("error", "Error entries"),
		new("sent", "Sent entries")
	};

	/// <summary>
	/// Filled in OnInitializedAsync; keys are seconds, with 0 meaning off.
	/// </summary>
	private IEnumerable<KeyValuePair<int, string>> refreshIntervalItems = Enumerable.Empty<KeyValuePair<int, string>>();

	private QueueDefinitionModel? currentQueueDefinition;
	private OutboundQueueStatusModel? currentQueueStatus;
	private IEnumerable<QueueDefinitionModel>? queueDefinitions;
	private string statusFilter = "all";
	private string? search;
	private PatternflyPaginatedTable<QueueEntryModel, string>? tableComponent;
	private ImageViewer? imageViewer;
	private ConfirmCancelAllModal? confirmCancelAllModal;
	private ConfirmRequeueAllModal? confirmRequeueAllModal;
	/// <summary>
	/// Refresh period in seconds; 0 disables polling.
	/// </summary>
	private int autoRefreshInterval;
	/// <summary>
	/// Every polling loop's token is kept here so CancelAllPolling can stop all of them before a
	/// new loop starts.
	/// </summary>
	private List<CancellationTokenSource> pollingCancellationTokens = new List<CancellationTokenSource>();

	protected override async Task OnInitializedAsync()
	{
		await base.OnInitializedAsync();

		var intervals = new List<KeyValuePair<int, string>> { new(0, "Auto-refresh off") };

		// Builds 15 to 285 seconds in 15-second steps (19 items), then 5 to 9 minutes, then 10 to
		// 60 minutes in 5-minute steps. Together with "off" that makes 36 choices, all stored in
		// seconds, e.g. 75 is labelled with two units as "1 minute, 15 seconds".
		for (var i = 15; i < 300; i += 15)
		{
			intervals.Add(new(i, TimeSpan.FromSeconds(i).Humanize(2)));
		}

		for (var i = 5; i < 10; i++)
		{
			intervals.Add(new(i * 60, TimeSpan.FromMinutes(i).Humanize(2)));
		}

		for (var i = 10; i <= 60; i += 5)
		{
			intervals.Add(new(i * 60, TimeSpan.FromMinutes(i).Humanize(2)));
		}

		refreshIntervalItems = intervals;

		// Bulk cancel and requeue messages trigger a refresh so the table reflects the new entry
		// states.
		Subscribe<QueueEntriesCancelledMessage>(async (context, message) =>
		{
			await Refresh();
		});

		Subscribe<QueueEntriesRequeuedMessage>(async (context, message) =>
		{
			await Refresh();
		});
	}

	protected override async Task OnParametersSetAsync()
	{
		await base.OnParametersSetAsync();

		if (!string.IsNullOrEmpty(QueueID))
		{
			// Definitions are fetched once and reused when QueueID changes, unless the earlier
			// list came back empty.
			if (queueDefinitions == null || !queueDefinitions.Any())
			{
				queueDefinitions = await QueueDefinitionManager.ListQueueDefinitions();
			}

			if (QueueID == "orphan")
			{
				currentQueueDefinition = new QueueDefinitionModel
				{
					QueueID = "orphan",
					Name = "Unassigned Entries"
				};

				currentQueueStatus = null;
			}
			else
			{
				// Single throws if the ID matches no definition or several.
				currentQueueDefinition = queueDefinitions.Single(r => r.QueueID == QueueID);
				currentQueueStatus = Engine.GetOutboundQueueStatus(QueueID);
			}
		}

		// With polling active the loop is restarted; it refreshes immediately, so no separate
		// Refresh is needed.
		if (autoRefreshInterval > 0)
		{
			PollForUpdates();
		}
		else
		{
			await Refresh();
		}
	}

	/// <summary>
	/// Runs until its own token is cancelled. A failing refresh cancels the token and ends the
	/// loop. The interval is re-read on each pass, so a new setting applies to the next wait.
	/// </summary>
	private async void PollForUpdates()
	{
		CancelAllPolling();

		var cancellationToken = new CancellationTokenSource();

		pollingCancellationTokens.Add(cancellationToken);

		while (cancellationToken.IsCancellationRequested == false)
		{
			try
			{
				await Refresh();
			}
			catch(Exception)
			{
				cancellationToken.Cancel();
			}

			// Cancellation is only checked after the wait, so a stopped loop exits once its
			// current delay ends.
			await Task.Delay(autoRefreshInterval * 1000);
		}
	}

	private void CancelAllPolling()
	{
		foreach(var x in pollingCancellationTokens)
		{
			x.Cancel();
		}
	}

	protected override void OnDispose()
	{
		CancelAllPolling();
		base.OnDispose();
	}

	/// <summary>
	/// Any running loop is stopped first; choosing 0 leaves polling off.
	/// </summary>
	private void AutoRefreshIntervalSelected(int value)
	{
		autoRefreshInterval = value;
		CancelAllPolling();

		if (autoRefreshInterval > 0)
		{
			PollForUpdates();
		}
	}

	private IEnumerable<KeyValuePair<string,string>> QueueDefinitionItems
    {
	    get
	    {
		    // Entries sorted by name, with null IDs or names shown as empty strings.
		    var x = queueDefinitions?.Select(r => new KeyValuePair<string, string>(r.QueueID ?? string.Empty, r.Name ?? string.Empty)).OrderBy(r => r.Value)
                        .ToList() ?? new List<KeyValuePair<string, string>>();

		    // Leading blank item so nothing is preselected.
		    x.Insert(0, new KeyValuePair<string, string>(string.Empty, string.Empty));

		    return x;
	    }
    }

	/// <summary>
	/// UIDs of rows whose detail panel is expanded; toggling adds or removes the UID.
	/// </summary>
	private readonly HashSet<string> itemDetailToggle = new();

	private void ToggleItemDetail(string itemUID)
	{
		if (itemDetailToggle.Contains(itemUID))
		{
			itemDetailToggle.Remove(itemUID);
		}
		else
		{
			itemDetailToggle.Add(itemUID);
		}
	}

    private async Task Refresh()
    {
	    try
	    {
		    // The engine has no status for the orphan pseudo-queue.
		    if (!string.IsNullOrEmpty(QueueID) && QueueID != "orphan")
		    {
			    currentQueueStatus = Engine.GetOutboundQueueStatus(QueueID);
		    }

		    if (tableComponent != null)
		    {
			    await tableComponent.Refresh(false);
			}

		    // Marshals the re-render onto the renderer, since this runs from polling loops and
		    // message handlers as well as UI events.
		    await InvokeAsync(StateHasChanged);
	    }
	    catch (Exception ex)
	    {
		    // Errors are logged and raised here rather than rethrown.
		    Logger.LogError(ex, "Unable to refresh queue status");
		    await RaiseError("Unable to refresh queue status", ex.GetBaseException().Message);
	    }
    }

	protected async Task<DataPageLoadResult<QueueEntryModel>> LoadItems(DataPageLoadArgs<string> args)
	{
		try
		{
			if (!string.IsNullOrEmpty(QueueID))
			{
				string[]? statuses = null;

				// Empty or "all" passes null statuses; any other value filters on that single
				// status.
				if (!string.IsNullOrEmpty(statusFilter) && statusFilter != "all")
				{
					statuses = new[] { statusFilter };
				}

				var list = await EntryManager.ListQueueEntries(QueueID, statuses, args.StartRecord, args.PageSize, search);

				return new DataPageLoadResult<QueueEntryModel>
				{
					Page = args.Page,
					PageSize = args.PageSize,
					Items = list.Items,
					TotalRecords = list.RecordCount
				};
			}

			// Without a QueueID an empty default result is returned.
			return new DataPageLoadResult<QueueEntryModel>();
		}
		catch(Exception exception)
		{
			Logger.LogError(exception, "Unable to load list of queue entries");
			await RaiseError("Unable to load list of queue entries", exception.GetBaseException().Message);

			// On failure an empty page with zero total keeps the table renderable.
			return new DataPageLoadResult<QueueEntryModel>
			{
				Page = args.Page,
				PageSize = args.PageSize,
				Items = Enumerable.Empty<QueueEntryModel>(),
				TotalRecords = 0
			};
		}
	}

	private async Task StatusFilterSelected(string filter)
	{
		statusFilter = filter;
		await Refresh();
	}

	private async Task ManageEntry(string action, QueueEntryModel entry)
	{
		try
		{
			if (!string.IsNullOrEmpty(QueueID) && !string.IsNullOrEmpty(entry.QueueEntryID))
			{
				// The action name alone selects the operation; no priority or target is supplied.
				await EntryManager.ManageQueueEntry(QueueID, entry.QueueEntryID, action, new ManageQueueEntryModel());
				await Refresh();
			}
		}
		catch(Exception exception)
		{
			Logger.LogError(exception, "Unable to change entry priority");
			await RaiseError("Unable to change entry priority", exception.GetBaseException().Message);
		}
	}

	/// <summary>
	/// Fetches an image token for the entry and shows the absolute URL of the image endpoint.
	/// Nothing is shown if the viewer has not been rendered yet.
	/// </summary>
	private async Task ViewImage(QueueEntryModel entry)
	{
		if (!string.IsNullOrEmpty(QueueID) && !string.IsNullOrEmpty(entry.QueueEntryID))
		{
			var token = EntryManager.GetImageToken(QueueID, entry.QueueEntryID);

			var path = $"/api/queueentry/image/{token.Token}";

			var uri = NavigationManager.ToAbsoluteUri(path);

			if(imageViewer != null)
			{
				await imageViewer.Show(uri.AbsoluteUri, entry.PatientName);
			}
		}
	}

	private async Task Reprioritize(QueueEntryModel entry, string priority)
	{
		if(!string.IsNullOrEmpty(QueueID) && !string.IsNullOrEmpty(entry.QueueEntryID) && !string.IsNullOrEmpty(priority))
		{
			// Priority comes from PriorityItems, so it is a QueuePriority name.
			await EntryManager.ManageQueueEntry(QueueID, entry.QueueEntryID, "reprioritize", new ManageQueueEntryModel { Priority = priority });
			await Refresh();
		}
	}

	private async Task MoveEntry(QueueEntryModel entry, string targetQueueID)
	{
		if(!string.IsNullOrEmpty(QueueID) && !string.IsNullOrEmpty(entry.QueueEntryID) && !string.IsNullOrEmpty(targetQueueID))
		{
			await EntryManager.ManageQueueEntry(QueueID, entry.QueueEntryID, "move", new ManageQueueEntryModel{ TargetQueueID = targetQueueID });
			await Refresh();
		}
	}

	private async Task PauseResumeQueue()
	{
		if (!string.IsNullOrEmpty(QueueID) && QueueID != "orphan")
		{
			try
			{
				// Passing the negated current state toggles it: a paused queue gets false and
				// resumes. Relies on currentQueueStatus having been loaded for a non-orphan queue.
				Engine.PauseQueueProcessor(QueueID, !currentQueueStatus!.IsPaused);
				await Refresh();
			}
			catch(Exception exception)
			{
				Logger.LogError(exception, "Unable to pause/resume queue");
				await RaiseError("Unable to pause/resume queue. " + exception.GetBaseException().Message, null);
			}
		}
	}

	/// <summary>
	/// Static, so built once on first use and shared by all instances.
	/// </summary>
	private static List<KeyValuePair<string, string>>? _priorityItems;

	private IEnumerable<KeyValuePair<string, string>> PriorityItems
	{
		get
		{
			// The leading blank item means no priority is chosen; Reprioritize ignores an empty
			// value.
			_priorityItems ??= new()
			{
				new(string.Empty, string.Empty),
				new(QueuePriority.Low.ToString(), "Low"),
				new(QueuePriority.Medium.ToString(), "Medium"),
				new(QueuePriority.High.ToString(), "High")
			};

			return _priorityItems;
		}
	}

	private void NavigateBack()
	{
		// An empty relative path resolves to the application's base URI, without a full page load
		// and without replacing the history entry.
		NavigationManager.NavigateTo("", false, false);
	}
}
