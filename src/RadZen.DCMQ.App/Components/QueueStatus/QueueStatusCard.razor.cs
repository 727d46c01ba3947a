using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Outrage.EventBus;
using Outrage.Patternfly.Components.Button;
using Outrage.Patternfly.Components.Card;
using Outrage.Patternfly.Components.Layout;
using Outrage.Patternfly.Components.Utilities;
using RadZen.Common.UI.Components;
using RadZen.DCMQ.App.Messages;
using RadZen.DCMQ.Engine;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.App.Components.QueueStatus
{
	/// <summary>
	/// Display for a queue status.
	/// </summary>
	public class QueueStatusCard : RadzenComponentBase
	{
		/// <summary>
		/// Reference to queue definition.
		/// </summary>
		[Parameter]
		public QueueDefinitionModel? QueueDefinition { get; set; }

		/// <summary>
		/// Queue status.
		/// </summary>
		private OutboundQueueStatusModel? queueStatus;

		/// <summary>
		/// Queue engine.
		/// </summary>
		[Inject]
		private IDCMQEngine Engine { get; set; } = default!;

		/// <summary>
		/// Navigation manager.
		/// </summary>
		[Inject]
		private NavigationManager NavigationManager { get; set; } = default!;

		/// <summary>
		/// Renders the queue status card.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// The card renders nothing until it has both a definition and the status loaded for
			// it.
			if (QueueDefinition == null || queueStatus == null)
			{
				return;
			}

			builder.OpenComponent<PatternflyCard>(0);
			builder.AddAttribute(1, "Title", (RenderFragment)RenderTitle);
			builder.AddAttribute(2, "Actions", (RenderFragment)RenderActions);
			builder.AddAttribute(3, "Body", (RenderFragment)RenderBody);
			builder.CloseComponent();
		}

		/// <summary>
		/// Renders the card title.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		private void RenderTitle(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "a");
			// Clicking the queue name opens its management page, the same as the search icon
			// rendered inside the link.
			builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ManageQueue));
			builder.AddContent(2, QueueDefinition?.Name);
			builder.AddContent(3, " ");
			builder.OpenComponent<Icon>(4);
			builder.AddAttribute(5, "Name", "search");
			builder.CloseComponent();
			builder.CloseElement();
		}

		/// <summary>
		/// Renders the card actions for authorized users.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		private void RenderActions(RenderTreeBuilder builder)
		{
			builder.OpenComponent<AuthorizeView>(0);
			builder.AddAttribute(1, "Policy", "QueueConfigurationAccessPolicy");
			// The buttons only render for users who satisfy the queue configuration policy. Other
			// users see the card without actions.
			builder.AddAttribute(2, "ChildContent", (RenderFragment<AuthenticationState>)(context => RenderActionButtons));
			builder.CloseComponent();
		}

		/// <summary>
		/// Renders the remove and configure buttons.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		private void RenderActionButtons(RenderTreeBuilder builder)
		{
			RenderIconButton(builder, 0, "Remove this queue", "trash", RemoveQueueAsync);
			RenderIconButton(builder, 1, "Configure this queue", "cog", ConfigureQueue);
		}

		/// <summary>
		/// Renders a plain button with an icon.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		/// <param name="sequence">Sequence of the button.</param>
		/// <param name="title">Button title.</param>
		/// <param name="iconName">Icon name.</param>
		/// <param name="clicked">Action when clicked.</param>
		private void RenderIconButton(RenderTreeBuilder builder, int sequence, string title, string iconName, Func<Task> clicked)
		{
			builder.OpenRegion(sequence);
			builder.OpenComponent<PatternflyButton>(0);
			builder.AddAttribute(1, "Color", ButtonColor.Plain);
			builder.AddAttribute(2, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, clicked));
			builder.AddAttribute(3, "Title", title);
			builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenComponent<Icon>(0);
				content.AddAttribute(1, "Name", iconName);
				content.CloseComponent();
			}));
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// Renders the card body.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		private void RenderBody(RenderTreeBuilder builder)
		{
			var queueDef = QueueDefinition;
			// The body fragment runs during the card component's later render, so it checks both
			// values again rather than relying on the check in BuildRenderTree.
			if (queueDef == null || queueStatus == null)
			{
				return;
			}

			builder.OpenElement(0, "div");
			builder.AddAttribute(1, "class", "pf-v5-u-my-sm");
			builder.OpenElement(2, "strong");
			builder.AddContent(3, queueDef.RemoteAETitle);
			builder.CloseElement();
			builder.OpenElement(4, "small");
			builder.AddContent(5, "@");
			builder.AddContent(6, queueDef.RemoteHost);
			builder.AddContent(7, ":");
			builder.AddContent(8, queueDef.RemotePort);
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenComponent<PatternflyFlex>(9);
			builder.AddAttribute(10, "Class", "");
			builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderStatusItems);
			builder.CloseComponent();
		}

		/// <summary>
		/// Renders the status indicators of the queue.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		private void RenderStatusItems(RenderTreeBuilder builder)
		{
			if (queueStatus == null)
			{
				return;
			}

			// Running and not paused comes first. Paused takes precedence over a down destination,
			// so a paused queue whose destination is down still shows "Paused". Only a running,
			// unpaused queue shows "Destination is down".
			if (queueStatus.IsRunning && !queueStatus.IsPaused && !queueStatus.IsDestinationDown)
			{
				// Each indicator keeps a fixed sequence number whichever branch renders it, so the
				// diff tracks indicators by identity when the state changes.
				RenderStatusItem(builder, 0, "pf-v5-u-success-color-100", "Running", "play-circle", null);
			}
			else if (queueStatus.IsRunning && queueStatus.IsPaused)
			{
				RenderStatusItem(builder, 1, "pf-v5-u-warning-color-100", "Paused", "pause-circle", null);
			}
			else if (queueStatus.IsRunning && !queueStatus.IsPaused && queueStatus.IsDestinationDown)
			{
				RenderStatusItem(builder, 2, "pf-v5-u-warning-color-100", "Destination is down", "exclamation-triangle", null);
			}
			else if (!queueStatus.IsRunning)
			{
				RenderStatusItem(builder, 3, "pf-v5-u-danger-color-100", "Stopped", "stop-circle", null);
			}

			if (queueStatus.RequireTLS)
			{
				RenderStatusItem(builder, 4, "pf-v5-u-info-color-100", "SSL/TLS encryption enabled", "lock", null);
			}
			else
			{
				RenderStatusItem(builder, 5, "pf-v5-u-warning-color-100", "SSL/TLS encryption not enabled", "lock-open", null);
			}

			// Zero counts are hidden rather than shown as 0. A card for an idle, error-free queue
			// shows only the run-state and encryption indicators.
			if (queueStatus.ErrorCount > 0)
			{
				RenderStatusItem(builder, 6, "pf-v5-u-danger-color-100", "Entries with errors", "exclamation-triangle", queueStatus.ErrorCount);
			}

			if (queueStatus.QueuedCount > 0)
			{
				RenderStatusItem(builder, 7, "pf-v5-u-info-color-100", "Queued entries", "clock", queueStatus.QueuedCount);
			}

			if (queueStatus.SentCount1Day > 0)
			{
				RenderStatusItem(builder, 8, "pf-v5-u-success-color-100", "Entries sent in the last 24 hours", "check-circle", queueStatus.SentCount1Day);
			}
		}

		/// <summary>
		/// Renders a single status indicator with an optional count.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		/// <param name="sequence">Sequence of the indicator.</param>
		/// <param name="cssClass">Colour class.</param>
		/// <param name="title">Tooltip text.</param>
		/// <param name="iconName">Icon name.</param>
		/// <param name="count">Count shown beside the icon, if any.</param>
		private static void RenderStatusItem(RenderTreeBuilder builder, int sequence, string cssClass, string title, string iconName, object? count)
		{
			// Regions let this helper reuse sequence numbers 0 to 7 on every call without clashing
			// between indicators.
			builder.OpenRegion(sequence);
			builder.OpenComponent<PatternflyFlexItem>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
			{
				content.OpenElement(0, "span");
				content.AddAttribute(1, "class", cssClass);
				content.AddAttribute(2, "title", title);
				content.OpenComponent<Icon>(3);
				content.AddAttribute(4, "Name", iconName);
				content.CloseComponent();
				// A null count renders the icon alone. The count argument is null for the
				// run-state and encryption indicators and a number for the counters.
				if (count != null)
				{
					// A non-breaking space keeps the count on the same line as its icon.
					content.AddContent(5, "\u00A0");
					content.OpenElement(6, "span");
					content.AddContent(7, count);
					content.CloseElement();
				}
				content.CloseElement();
			}));
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// An event is raised when a set of parameters is set.
		/// </summary>
		/// <returns>The task to wait on.</returns>
		protected override async Task OnParametersSetAsync()
		{
			// The status is read once each time parameters are set and is not refreshed while the
			// card stays unchanged. With a null definition, any status fetched earlier stays in
			// place.
			if (QueueDefinition != null)
			{
				queueStatus = Engine.GetOutboundQueueStatus(QueueDefinition.QueueID);
			}

			await base.OnParametersSetAsync()!;
		}

		/// <summary>
		/// Re-reads the queue status from the engine and re-renders the card.
		/// </summary>
		/// <returns>The task to wait on.</returns>
		public async Task OnRefreshCommand()
		{
			if (QueueDefinition != null)
			{
				queueStatus = Engine.GetOutboundQueueStatus(QueueDefinition.QueueID);
			}

			await InvokeAsync(StateHasChanged);
		}

		/// <summary>
		/// Routes to manage queue page.
		/// </summary>
		private void ManageQueue()
		{
			if (QueueDefinition != null)
			{
				NavigationManager.NavigateTo("/queuemanagement/" + QueueDefinition.QueueID);
			}
		}

		/// <summary>
		/// Raises a queue configuration message.
		/// </summary>
		/// <returns>Task to wait on.</returns>
		private async Task ConfigureQueue()
		{
			if (QueueDefinition != null)
			{
				// Configuration is requested by message rather than by navigation, so the handler
				// decides how the configuration UI is shown.
				await EventBus.PublishAsync<ConfigureQueueMessage>(new ConfigureQueueMessage(QueueDefinition.QueueID));
			}
		}

		/// <summary>
		/// Raises a queue delete message.
		/// </summary>
		/// <returns>Task to wat on.</returns>
		private async Task RemoveQueueAsync()
		{
			if (QueueDefinition != null)
			{
				// Removal is not done here. The card only publishes a request with the queue ID,
				// and the confirmation and actual deletion happen wherever that message is
				// handled.
				await EventBus.PublishAsync<DeleteQueueMessage>(new DeleteQueueMessage(QueueDefinition.QueueID));
			}
		}
	}
}
