using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Outrage.EventBus;
using Outrage.Patternfly.Components.Button;
using Outrage.Patternfly.Components.Layout;
using Outrage.Patternfly.Components.Modal;
using RadZen.Common.UI.Components;
using RadZen.DCMQ.App.Messages;
using RadZen.DCMQ.Engine;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.App.Components.QueueStatus
{
	/// <summary>
	/// Confirmation dialog when deleting a queue.
	/// </summary>
	public class ConfirmDeleteQueueModal : RadzenComponentBase
	{
		/// <summary>
		/// Reference to modal component.
		/// </summary>
		private PatternflyActionModal<QueueDefinitionModel>? modal;

		/// <summary>
		/// Logger.
		/// </summary>
		[Inject]
		private ILogger<ConfirmDeleteQueueModal> Logger { get; set; } = default!;

		/// <summary>
		/// Queue engine.
		/// </summary>
		[Inject]
		private IDCMQEngine Engine { get; set; } = default!;

		/// <summary>
		/// Renders the confirmation modal.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<PatternflyActionModal<QueueDefinitionModel>>(0);
			builder.AddAttribute(1, "Confirmation", ConfirmationEnum.ConfirmDecline);
			// The modal passes back the queue it was shown with, so the deletion always targets
			// the queue the user saw in the dialog.
			builder.AddAttribute(2, "Confirmed", EventCallback.Factory.Create<QueueDefinitionModel>(this, DeleteQueueAsync));
			builder.AddAttribute(3, "ConfirmText", "Remove queue");
			builder.AddAttribute(4, "ConfirmButtonColor", ButtonColor.Danger);
			builder.AddAttribute(5, "DeclineText", "Cancel");
			builder.AddAttribute(6, "DeclineButtonColor", ButtonColor.Secondary);
			builder.AddAttribute(7, "Header", (RenderFragment<QueueDefinitionModel>)(context => header => header.AddContent(0, "Remove this queue?")));
			builder.AddAttribute(8, "Body", (RenderFragment<QueueDefinitionModel>)(context => body => RenderBody(body, context)));
			// Keeps the rendered modal instance so ConfirmDeleteQueue can open it later with a
			// specific queue.
			builder.AddComponentReferenceCapture(9, value => modal = value as PatternflyActionModal<QueueDefinitionModel>);
			builder.CloseComponent();
		}

		/// <summary>
		/// Renders the body of the modal for the given queue.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		/// <param name="queueDef">Reference to queue definition.</param>
		private static void RenderBody(RenderTreeBuilder builder, QueueDefinitionModel queueDef)
		{
			builder.OpenComponent<PatternflyStack>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)(stack =>
			{
				RenderStackItem(stack, 0, item =>
				{
					item.OpenElement(0, "div");
					item.AddAttribute(1, "class", "pf-v5-u-font-size-lg");
					item.AddContent(2, queueDef.Name);
					item.CloseElement();
				});

				RenderStackItem(stack, 1, item =>
				{
					item.OpenElement(0, "div");
					item.AddAttribute(1, "class", "pf-v5-u-font-size-md");
					// Shows the destination as AE title, "@", host, ":" and port, the same format
					// the status card uses.
					item.AddContent(2, queueDef.RemoteAETitle);
					item.AddContent(3, "@");
					item.AddContent(4, queueDef.RemoteHost);
					item.AddContent(5, ":");
					item.AddContent(6, queueDef.RemotePort);
					item.CloseElement();
				});

				RenderStackItem(stack, 2, item =>
				{
					item.AddMarkupContent(0, "<div class=\"pf-v5-c-content\"><p>This will delete this queue, all associated entries and rules. This operation is not reversible.</p><p>Do you want to continue?</p></div>");
				});
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// Renders a single stack item.
		/// </summary>
		/// <param name="builder">Render tree builder.</param>
		/// <param name="sequence">Sequence of the item.</param>
		/// <param name="content">Content of the item.</param>
		private static void RenderStackItem(RenderTreeBuilder builder, int sequence, RenderFragment content)
		{
			// Each item gets its own region, so the sequence numbers inside the item fragment do
			// not collide with those of its siblings.
			builder.OpenRegion(sequence);
			builder.OpenComponent<PatternflyStackItem>(0);
			builder.AddAttribute(1, "ChildContent", content);
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// Confirm delete queue request.
		/// </summary>
		/// <param name="queueDef">Reference to queue definition.</param>
		/// <returns>Task to wait on.</returns>
		public async Task ConfirmDeleteQueue(QueueDefinitionModel queueDef)
		{
			// The reference is only captured once the modal has rendered. A call made before the
			// first render does nothing and shows no dialog.
			if (modal != null)
			{
				await modal.Show(queueDef);
			}
		}

		/// <summary>
		/// Deletes the queue from the system.
		/// </summary>
		/// <param name="queueDef">Reference to queue definition.</param>
		private async Task DeleteQueueAsync(QueueDefinitionModel queueDef)
		{
			try
			{
				// Tell engine to remove the queue from the system.
				await Engine.RemoveQueue(queueDef.QueueID);

				// Send out message that the queue was deleted.
				await EventBus.PublishAsync<QueueDeletedMessage>(new QueueDeletedMessage(queueDef.QueueID));
				await RaiseSuccess("Queue removed.");

			}
			catch (Exception error)
			{
				Logger.LogError(error, "Unable to remove queue.");
				// GetBaseException shows the innermost exception's message, which is usually more
				// specific than a wrapper's text.
				await RaiseError("Unable to remove queue", error.GetBaseException().Message);
			}
		}
	}
}
