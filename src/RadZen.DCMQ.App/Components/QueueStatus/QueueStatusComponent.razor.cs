using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Outrage.Patternfly.Components.Actions;
using Outrage.Patternfly.Components.Button;
using Outrage.Patternfly.Components.Card;
using Outrage.Patternfly.Components.Layout;
using Outrage.Patternfly.Components.Page;
using Outrage.Patternfly.Components.Utilities;

namespace RadZen.DCMQ.App.Components.QueueStatus; 

public class QueueStatusComponent : RadZen.Common.UI.Components.RadzenComponentBase {
    private IEnumerable<Models.QueueDefinitionModel>? queueDefinitions;
    private Models.QueueEntryCountModel? orphanEntryCount;
    private ConfirmDeleteQueueModal? confirmDeleteQueueModal;
    private QueueConfigurationModal? queueConfigurationModal;

	/// <summary>
	/// Gets or sets the NavigationManager instance, used for navigating between pages.
	/// </summary>
	[Inject] protected NavigationManager NavigationManager { get; set; } = null!;

	/// <summary>
	/// Gets or sets the QueueEntryManager instance, used for accessing queue entry data.
	/// </summary>
	[Inject] protected Engine.Services.QueueEntryManager QueueEntryManager { get; set; } = null!;
	/// <summary>
	/// Gets or sets the DCMQ Engine instance, used for accessing queue definitions and entries.
	/// </summary>
	[Inject] protected Engine.IDCMQEngine Engine { get; set; } = null!;

	/// <summary>
	/// Gets or sets the logger used for logging events and errors in the Queue Status component.
	/// </summary>
	[Inject] protected ILogger<QueueStatusComponent> Logger { get; set; } = null!;


	/// <summary>
	/// Method invoked when the component is initialized. 
	/// </summary>
	protected override async Task OnInitializedAsync() {
		// Configuration and deletion requests arrive over the event bus, typically from child
		// cards, and are served by the modals owned here.
		Subscribe<Messages.ConfigureQueueMessage>(HandleConfigureQueueMessage);
		Subscribe<Messages.QueueConfigurationUpdatedMessage>(HandleQueueConfigurationUpdatedMessage);
		Subscribe<Messages.DeleteQueueMessage>(HandleDeleteQueueMessage);
		Subscribe<Messages.QueueDeletedMessage>(HandleQueueDeletedMessage);

		await base.OnInitializedAsync();
	}

	/// <summary>
	/// Gets or sets the refresh interval for queue status updates, in seconds.
	/// </summary>
	/// <remarks>This property determines how frequently the queue status is refreshed, measured in seconds. The
	/// default value is 35 seconds. Adjusting this value can impact the responsiveness of the component and the load
	/// on the system due to more frequent updates.</remarks>
	[Parameter] public int RefreshIntervalSeconds { get; set; } = 35;

	/// <summary>
	/// Method invoked when the component has received parameters and may start updating for a new context.
	/// </summary>
	protected override async Task OnParametersSetAsync() {
		// Parameters can be set many times; cancelling the previous poller first keeps a single
		// polling loop running per component.
		pollingCancellationToken?.Cancel();
		PollForUpdates();
		// Definitions are loaded only when none are held yet, so later parameter sets do not
		// refetch a populated list; event handlers refresh it instead.
		if(queueDefinitions == null || !queueDefinitions.Any()) {
			queueDefinitions = await Engine.ListQueueDefinitions();
		}
		await base.OnParametersSetAsync();
	}

	private CancellationTokenSource? pollingCancellationToken;

	/// <summary>
	/// Method to poll the engine for queue status updates at regular intervals.
	/// </summary>
	private async void PollForUpdates() {
		// Each call owns a fresh source and publishes it so the next parameter set or disposal can
		// stop this loop; older loops stop only through the source they captured here.
		var cancellationTokenSource = new CancellationTokenSource();
		pollingCancellationToken = cancellationTokenSource;

		do {
			try {
				orphanEntryCount = await QueueEntryManager.GetOrphanEntryCount();

				// The poll runs outside the render dispatcher, so re-rendering must be marshalled
				// through InvokeAsync.
				await InvokeAsync(StateHasChanged);
			} catch(Exception ex) {
				// A failed fetch is logged and retried on the next interval; the last known count
				// stays on screen meanwhile.
				Logger.LogError(ex, "Unable to load the unassigned entry count");
			}

			// The delay runs even after a failure or cancellation, so a cancelled loop exits only
			// after one more interval has elapsed. With the default of 35 the wait is 35 * 1000 = 35000
			// ms between polls.
			await Task.Delay(RefreshIntervalSeconds * 1000);
		} while(!cancellationTokenSource.IsCancellationRequested);
	}

	/// <summary>
	/// Method invoked when the component is no longer used. It will trigger the cancellation of the polling operation.
	/// </summary>
	protected override void OnDispose() {  
		// Stops the most recent polling loop so it no longer touches a disposed component.
		pollingCancellationToken?.Cancel();
		base.OnDispose(); 
	}


	private async Task AddQueue() {
		// The modal reference is captured only after the first render, so a click before then does
		// nothing.
		if(queueConfigurationModal != null) {


			// A blank definition tells the configuration modal it is creating a new queue rather
			// than editing one.
			var queueDef = new Models.QueueDefinitionModel {
			};

			await queueConfigurationModal.EditAsync(queueDef);

		}
	}

	private async Task HandleConfigureQueueMessage(Outrage.EventBus.EventContext context, Messages.ConfigureQueueMessage message) {
		// Messages arriving before the first list load or before the modal reference is captured
		// are ignored silently.
		if(queueDefinitions != null && queueConfigurationModal != null) {
			// SingleOrDefault throws if two definitions share the same QueueID, so IDs are
			// expected to be unique.
			var def = queueDefinitions.SingleOrDefault(r => r.QueueID == message.QueueID);
			if(def != null) {
				await queueConfigurationModal.EditAsync(def);
			} else {
				Logger.LogError("Queue Definition not found for queue ID: {QueueID}", message.QueueID);
			}
		}
	}

	private async Task HandleQueueConfigurationUpdatedMessage(Outrage.EventBus.EventContext context, Messages.QueueConfigurationUpdatedMessage message) {
		//Refresh the item being clicked...
		queueDefinitions = await Engine.ListQueueDefinitions();
		await InvokeAsync(StateHasChanged);
        //Need to let the component refresh before we can access it
        await Task.Delay(100);

        // The card is located after the re-render so its parameters reflect the refreshed
        // definition before it is asked to refresh itself.
        var queueComponents = FindAllDescendants<QueueStatusCard>();
		var comp = queueComponents.SingleOrDefault(r=>r.QueueDefinition?.QueueID == message.QueueID);
		if (comp != null) {
            await comp.OnRefreshCommand();
        }

    }

	private async Task HandleDeleteQueueMessage(Outrage.EventBus.EventContext context, Messages.DeleteQueueMessage message) {
		// Ignored silently while definitions or the delete modal are not yet available.
		if(queueDefinitions != null && confirmDeleteQueueModal != null) {
			var def = queueDefinitions.SingleOrDefault(r => r.QueueID == message.QueueID);
			if(def != null) {
				await confirmDeleteQueueModal.ConfirmDeleteQueue(def);
			} else {
				Logger.LogError("Queue Definition not found for queue ID: {QueueID}", message.QueueID);
			}
		}
	}

	private async Task HandleQueueDeletedMessage(Outrage.EventBus.EventContext context, Messages.QueueDeletedMessage message) {
		queueDefinitions = await Engine.ListQueueDefinitions();
		await InvokeAsync(StateHasChanged);
	}


	private void ManageOrphanEntries() {
		NavigationManager.NavigateTo("/queuemanagement/orphan");
	}

	/// <summary>
	/// Renders the queue card, its actions and the modals used for configuring and deleting queues.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder) {
		builder.OpenComponent<PatternflyCard>(0);
		builder.AddAttribute(1, "ActionsNoOffset", true);
		builder.AddAttribute(2, "Title", (RenderFragment)(titleBuilder => {
			titleBuilder.AddContent(3, "Queues");
		}));
		builder.AddAttribute(4, "Actions", (RenderFragment)(actionsBuilder => {
			actionsBuilder.OpenComponent<AuthorizeView>(5);
			// Only users satisfying this policy see the add button; the handlers for configure and
			// delete messages do not check it themselves.
			actionsBuilder.AddAttribute(6, "Policy", "QueueConfigurationAccessPolicy");
			actionsBuilder.AddAttribute(7, "ChildContent", (RenderFragment<AuthenticationState>)(authState => authBuilder => {
				authBuilder.OpenComponent<PatternflyButton>(8);
				authBuilder.AddAttribute(9, "Color", ButtonColor.Primary);
				authBuilder.AddAttribute(10, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await AddQueue()));
				authBuilder.AddAttribute(11, "Title", "Add a new queue");
				authBuilder.AddAttribute(12, "ChildContent", (RenderFragment)(iconBuilder => {
					iconBuilder.OpenComponent<Icon>(13);
					iconBuilder.AddAttribute(14, "Name", "plus");
					iconBuilder.CloseComponent();
				}));
				authBuilder.CloseComponent();
			}));
			actionsBuilder.CloseComponent();
		}));
		builder.AddAttribute(15, "Body", (RenderFragment)(bodyBuilder => {
			bodyBuilder.OpenComponent<PatternflyStack>(16);
			bodyBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(stackBuilder => {
				// The unassigned-entries link appears only when a count has been fetched and is
				// above zero.
				if(orphanEntryCount != null && orphanEntryCount.EntryCount > 0) {
					stackBuilder.OpenComponent<PatternflyStackItem>(18);
					stackBuilder.AddAttribute(19, "ChildContent", (RenderFragment)(itemBuilder => {
						itemBuilder.OpenComponent<PatternflyActionList>(20);
						itemBuilder.AddAttribute(21, "ChildContent", (RenderFragment)(listBuilder => {
							listBuilder.OpenComponent<PatternflyAction>(22);
							listBuilder.AddAttribute(23, "Color", ButtonColor.Plain);
							listBuilder.AddAttribute(24, "Icon", "exclamation-circle");
							listBuilder.AddAttribute(25, "Type", "button");
							listBuilder.AddAttribute(26, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, ManageOrphanEntries));
							listBuilder.AddAttribute(27, "ChildContent", (RenderFragment)(actionBuilder => {
								actionBuilder.AddContent(28, "Unassigned entries: ");
								// Formatted with group separators for the current culture, e.g.
								// 12345 shows as "12,345" in English cultures.
								actionBuilder.AddContent(29, orphanEntryCount.EntryCount.ToString("N0"));
							}));
							listBuilder.CloseComponent();
						}));
						itemBuilder.CloseComponent();
					}));
					stackBuilder.CloseComponent();
				}
				if(queueDefinitions != null && queueDefinitions.Any()) {
					foreach(var queueDef in queueDefinitions) {
						stackBuilder.OpenComponent<PatternflyStackItem>(30);
						stackBuilder.AddAttribute(31, "ChildContent", (RenderFragment)(itemBuilder => {
							itemBuilder.OpenComponent<QueueStatusCard>(32);
							itemBuilder.AddAttribute(33, "QueueDefinition", queueDef);
							// Keying by the definition object lets Blazor keep each card's state
							// across re-renders; a refreshed list holds new instances, so cards
							// are rebuilt.
							itemBuilder.SetKey(queueDef);
							itemBuilder.CloseComponent();
						}));
						stackBuilder.CloseComponent();
					}
				} else {
					stackBuilder.OpenComponent<PatternflyStackItem>(34);
					stackBuilder.AddAttribute(35, "ChildContent", (RenderFragment)(itemBuilder => {
						itemBuilder.AddMarkupContent(36, "<div class=\"pf-v5-u-m-md\">No queues defined.</div>");
					}));
					stackBuilder.CloseComponent();
				}
			}));
			bodyBuilder.CloseComponent();
		}));
		builder.CloseComponent();

		// The modals are rendered outside the card so their overlays are not clipped by the card
		// layout.
		builder.OpenComponent<PatternflyOnPage>(37);
		builder.AddAttribute(38, "ChildContent", (RenderFragment)(pageBuilder => {
			pageBuilder.OpenComponent<QueueConfigurationModal>(39);
			pageBuilder.AddComponentReferenceCapture(40, component => queueConfigurationModal = (QueueConfigurationModal)component);
			pageBuilder.CloseComponent();
			pageBuilder.OpenComponent<ConfirmDeleteQueueModal>(41);
			pageBuilder.AddComponentReferenceCapture(42, component => confirmDeleteQueueModal = (ConfirmDeleteQueueModal)component);
			pageBuilder.CloseComponent();
		}));
		builder.CloseComponent();
	}
}
