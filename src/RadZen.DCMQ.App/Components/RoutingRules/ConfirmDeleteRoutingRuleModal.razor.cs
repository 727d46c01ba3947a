/*
 * A Blazor component that asks the user to confirm deleting a routing rule, building its modal
 * markup by hand in a render tree. A caller passes a rule to ConfirmDelete, which looks up the
 * rule's target queue, stores it in a field and then opens the modal. The modal body reads that
 * field to list the rule's match criteria, filters and target queue. Confirming runs Delete, which
 * removes the rule, announces it on the event bus, closes the modal and reports success or the
 * error message.
 */
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Outrage.Patternfly.Components.Button;
using Outrage.Patternfly.Components.DescriptionList;
using Outrage.Patternfly.Components.Layout;
using Outrage.Patternfly.Components.Modal;
using RadZen.Common.UI.Components;
using RadZen.DCMQ.App.Messages;
using RadZen.DCMQ.Engine;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.App.Components.RoutingRules
{
	public class ConfirmDeleteRoutingRuleModal : RadzenComponentBase
	{
		[Inject] private RoutingRuleManager RuleManager { get; set; } = default!;
		[Inject] private IDCMQEngine Engine { get; set; } = default!;
		/// <summary>
		/// Filled in by the reference capture during rendering, so it stays null until the
		/// component has rendered once.
		/// </summary>
		private PatternflyActionModal<RoutingRuleModel>? modal;
		/// <summary>
		/// Set for each ConfirmDelete call before the modal opens; while null, the Target Queue row
		/// is left out.
		/// </summary>
		private QueueDefinitionModel? queueDef = null;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<PatternflyActionModal<RoutingRuleModel>>(0);
			builder.AddAttribute(1, "Confirmation", ConfirmationEnum.ConfirmDecline);
			// The modal hands back the same rule it was shown with, so Delete acts on that rule.
			builder.AddAttribute(2, "Confirmed", EventCallback.Factory.Create<RoutingRuleModel>(this, (RoutingRuleModel item) => Delete(item)));
			builder.AddAttribute(3, "ConfirmText", "Delete rule");
			builder.AddAttribute(4, "ConfirmButtonColor", ButtonColor.Danger);
			builder.AddAttribute(5, "DeclineText", "Cancel");
			builder.AddAttribute(6, "DeclineButtonColor", ButtonColor.Secondary);
			// Header and Body are templates that receive the rule passed to modal.Show.
			builder.AddAttribute(7, "Header", (RenderFragment<RoutingRuleModel>)(rule => header => header.AddContent(0, "Delete routing rule?")));
			builder.AddAttribute(8, "Body", (RenderFragment<RoutingRuleModel>)(rule => body => BuildBody(body, rule)));
			builder.AddComponentReferenceCapture(9, value => modal = (PatternflyActionModal<RoutingRuleModel>)value);
			builder.CloseComponent();
		}

		private void BuildBody(RenderTreeBuilder builder, RoutingRuleModel rule)
		{
			builder.OpenComponent<PatternflyStack>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)(stack =>
			{
				stack.OpenComponent<PatternflyStackItem>(0);
				stack.AddAttribute(1, "ChildContent", (RenderFragment)(item => BuildRuleDetails(item, rule)));
				stack.CloseComponent();

				stack.OpenComponent<PatternflyStackItem>(2);
				stack.AddAttribute(3, "ChildContent", (RenderFragment)(item => item.AddMarkupContent(0,
					"<div class=\"pf-c-content\"><p>This will permanently delete this rule.</p><p>Do you want to continue?</p></div>")));
				stack.CloseComponent();
			}));
			builder.CloseComponent();
		}

		private void BuildRuleDetails(RenderTreeBuilder builder, RoutingRuleModel rule)
		{
			builder.OpenComponent<PatternflyDescriptionList>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)(list =>
			{
				// Sequences 0–4 become region keys in AddDescriptionItem, so each item keeps its
				// own inner numbering.
				AddDescriptionItem(list, 0, "Match Source AE", content => content.AddContent(0, rule.SourceAETitle));
				AddDescriptionItem(list, 1, "Match Destination AE", content => content.AddContent(0, rule.DestAETitle));
				AddDescriptionItem(list, 2, "Match Modality", content => content.AddContent(0, rule.Modality));
				AddDescriptionItem(list, 3, "Filters", content => BuildFilters(content, rule));
				// The row is skipped when the rule has no QueueID or the lookup returned no
				// definition.
				if (queueDef != null)
				{
					AddDescriptionItem(list, 4, "Target Queue", content => content.AddContent(0, queueDef?.Name + " (" + queueDef?.RemoteAETitle + ")"));
				}
			}));
			builder.CloseComponent();
		}

		private static void BuildFilters(RenderTreeBuilder builder, RoutingRuleModel rule)
		{
			// Each filter renders as one div. For example, TagName "PatientID" with FilterString
			// "123" shows "<PatientID>", the humanized operator, then "\"123\"". AddContent writes
			// text, so the angle brackets appear literally.
			foreach (var filter in rule.Filters)
			{
				builder.OpenElement(0, "div");
				builder.OpenElement(1, "span");
				builder.AddContent(2, "<" + filter.TagName + ">");
				builder.CloseElement();
				builder.OpenElement(3, "span");
				builder.AddContent(4, filter.Op.Humanize());
				builder.CloseElement();
				builder.OpenElement(5, "span");
				builder.AddContent(6, "\"" + filter.FilterString + "\"");
				builder.CloseElement();
				builder.CloseElement();
			}
		}

		private static void AddDescriptionItem(RenderTreeBuilder builder, int sequence, string term, RenderFragment description)
		{
			// A region starts a fresh sequence space, so the fixed numbers 0–2 below do not clash
			// across the several items in one list.
			builder.OpenRegion(sequence);
			builder.OpenComponent<PatternflyDescriptionItem>(0);
			builder.AddAttribute(1, "Term", (RenderFragment)(content => content.AddContent(0, term)));
			builder.AddAttribute(2, "Description", description);
			builder.CloseComponent();
			builder.CloseRegion();
		}

		public async Task ConfirmDelete(RoutingRuleModel model)
		{
			if (modal != null)
			{
				// Cleared first so a previous rule's queue is not shown for a rule without a
				// QueueID.
				queueDef = null;
				if (!string.IsNullOrEmpty(model.QueueID))
				{
					queueDef = await Engine.GetQueueDefinition(model.QueueID);
				}
				// Opened only after the lookup finishes, so the body's first render already has
				// queueDef. If the lookup throws, the modal stays closed and the exception reaches
				// the caller.
				await modal.Show(model);
			}
		}

		private async Task Delete(RoutingRuleModel model)
		{
			try
			{
				// Steps run in order: delete, publish, close. If any step throws, the catch leaves
				// the modal open and reports the exception message instead.
				await RuleManager.DeleteRoutingRule(model.RuleID);
				await EventBus.PublishAsync(new RoutingRuleDeletedMessage(model.RuleID));
				if (modal != null)
				{
					await modal.Hide();
				}
				queueDef = null;
				await RaiseSuccess("Routing rule deleted.");
			}
			catch (Exception e)
			{
				await RaiseError(
					"Unable to delete routing rule",
					e.Message
				);
			}
		}

		private async Task Cancel()
		{
			if (modal != null)
			{
				await modal.Hide();
			}
			queueDef = null;
		}
	}
}
