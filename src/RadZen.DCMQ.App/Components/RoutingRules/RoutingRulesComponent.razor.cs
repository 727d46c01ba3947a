using Microsoft.AspNetCore.Components;
using Outrage.EventBus;
using RadZen.Common.UI.Components;
using RadZen.DCMQ.App.Messages;
using RadZen.DCMQ.Engine;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.App.Components.RoutingRules
{
	/// <summary>
	/// A component for displaying the current routing rules, and allowing the user to add/edit/delete rules.
	/// </summary>
	public partial class RoutingRulesComponent : RadzenComponentBase
	{
		/// <summary>
		/// Gets or sets the time (in minutes) between refreshes. This serves as a failsafe in case one of the real-time
		/// notification fails to be delivered in a timely fashion.
		/// </summary>
		[Parameter]
		public int RefreshIntervalMinutes { get; set; } = 20;

		[Inject]
		private IDCMQEngine Engine { get; set; } = null!;

		[Inject]
		private RoutingRuleManager RuleManager { get; set; } = null!;

		[Inject]
		private ILogger<RoutingRulesComponent> Logger { get; set; } = null!;

		/// <summary>
		/// The defined dicom queue definitions.
		/// </summary>
		private IEnumerable<QueueDefinitionModel> queueDefinitions = null!;

		/// <summary>
		/// The defined dicom queue definition routing rules..
		/// </summary>
		private IEnumerable<RoutingRuleModel> rules = null!;

		/// <summary>
		/// Cancellation token source used to proactively cancel our polling Task when the component is disposed.
		/// </summary>
		private CancellationTokenSource pollingCancellationToken = null!;

		/// <summary>
		/// A reference to the rule editor modal display.
		/// </summary>
		private RoutingRuleEditorModal editorModal = null!;

		/// <inheritdoc />
		protected override async Task OnInitializedAsync()
		{
			Subscribe<RoutingRuleUpdatedMessage>(HandleRoutingRuleUpdatedMessage);
			Subscribe<RoutingRuleDeletedMessage>(HandleRoutingRuleDeletedMessage);
			Subscribe<QueueConfigurationUpdatedMessage>(HandleQueueConfigurationUpdatedMessage);
			Subscribe<QueueDeletedMessage>((c, m) => HandleQueueConfigurationUpdatedMessage(c, null!));

			await base.OnInitializedAsync();
		}

		/// <inheritdoc />
		protected override async Task OnParametersSetAsync()
		{
			// A new parameter set restarts polling, so the previous loop is cancelled first to
			// keep just one loop assigning rules.
			pollingCancellationToken?.Cancel();
			PollForUpdates();

			// Queue definitions are fetched only while none are loaded. After that, only the queue
			// configuration message reloads them.
			if (queueDefinitions == null || !queueDefinitions.Any())
				queueDefinitions = await Engine.ListQueueDefinitions();

			await base.OnParametersSetAsync();
		}

		/// <summary>
		/// POLLS for updates, at the configured interval.
		/// </summary>
		private async void PollForUpdates()
		{
			// Each call owns a fresh source, and publishing it in the field lets the next
			// parameter set or the dispose path cancel this particular loop.
			var cancellationToken = new CancellationTokenSource();
			pollingCancellationToken = cancellationToken;
			while(!cancellationToken.IsCancellationRequested)
			{
				try
				{
					// The poll may finish after the first render, so it re-renders the card.
					rules = await RuleManager.ListRoutingRules();
					await InvokeAsync(StateHasChanged);
				} catch(Exception ex)
				{
					// A failed load is logged and retried on the next interval.
					Logger.LogError(ex, "Unable to load routing rules.");
				}

				// The cancellation token is not passed to the delay, so a cancelled loop stays
				// suspended up to one full interval before it exits. With the default of 20, the
				// delay is 20 * 60 * 1000 = 1,200,000 ms.
				await Task.Delay(RefreshIntervalMinutes * 60 * 1000);
			}
		}

		/// <inheritdoc />
		protected override void OnDispose()
		{
			// Only the most recently started polling loop is cancelled here.
			pollingCancellationToken?.Cancel();
			base.OnDispose();
		}

		/// <summary>
		/// Refreshes the component with the latest routing rules.
		/// </summary>
		private async Task Refresh()
		{
			try
			{
				rules = await RuleManager.ListRoutingRules();
				// Message handlers can run off the renderer's context, so the render is marshalled
				// through InvokeAsync.
				await InvokeAsync(StateHasChanged);
			} catch(Exception ex)
			{
				Logger.LogError(ex, "Unable to load routing rules.");
				await RaiseError("Unable to update routing rules.", ex.GetBaseException().Message);
			}
		}

		/// <summary>
		/// Handles a message that a routing rule has been saved.
		/// </summary>
		/// <param name="context">The event context.</param>
		/// <param name="message">The event message.</param>
		private async Task HandleRoutingRuleUpdatedMessage(EventContext context, RoutingRuleUpdatedMessage message)
		{
			await Refresh();
		}

		/// <summary>
		/// Handles a message that a routing rule has been deleted.
		/// </summary>
		/// <param name="context">The event context.</param>
		/// <param name="message">The event message.</param>
		private async Task HandleRoutingRuleDeletedMessage(EventContext context, RoutingRuleDeletedMessage message)
		{
			await Refresh();
		}

		/// <summary>
		/// Handles a message that queue configuration has been updated.
		/// </summary>
		/// <param name="context">The event context.</param>
		/// <param name="message">The event message.</param>
		private async Task HandleQueueConfigurationUpdatedMessage(EventContext context, QueueConfigurationUpdatedMessage message)
		{
			// Queue definitions are reloaded before Refresh so that the re-render resolves each
			// rule's QueueID against the new list.
			queueDefinitions = await Engine.ListQueueDefinitions();
			await Refresh();
		}

		/// <summary>
		/// Invoked when the user clicks the Add button.
		/// </summary>
		private async Task AddRule()
		{
			// The modal reference is set only after the first render, so a click that comes
			// earlier does nothing.
			if(editorModal != null)
				await editorModal.Create();
		}

		/// <summary>
		/// Invoked when the user clicks the Edit button on a row.
		/// </summary>
		/// <param name="rule">The rule to be edited.</param>
		private async Task EditRule(RoutingRuleModel rule)
		{
			if(editorModal != null)
				await editorModal.Edit(rule);
		}

		/// <summary>
		/// A reference to the confirm delete modal display.
		/// </summary>
		private ConfirmDeleteRoutingRuleModal confirmDeleteModal = null!;

		/// <summary>
		/// Invoked when the user clicks the Delete button on a row.
		/// </summary>
		/// <param name="rule">The rule to be deleted.</param>
		private async Task DeleteRule(RoutingRuleModel rule)
		{
			if(confirmDeleteModal != null)
				await confirmDeleteModal.ConfirmDelete(rule);
		}
	}
}
