/*
 * A Blazor modal, built entirely in C# render-tree code rather than markup, that edits a queue
 * definition and sends it to the engine for reconfiguration. EditAsync stores the model, copies
 * its data transform rules into a working list, re-renders and then shows the modal. Every field
 * editor writes straight into that same model instance through setter lambdas, while rule
 * additions and removals touch only the working list. Submitting runs validation first, and
 * SaveAsync then copies the rules back, calls Engine.ReconfigureQueue and publishes a
 * QueueConfigurationUpdatedMessage. Cancel only hides the modal and clears the stored model.
 */
using System.Linq.Expressions;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Outrage.Patternfly.Components.Actions;
using Outrage.Patternfly.Components.Button;
using Outrage.Patternfly.Components.Form;
using Outrage.Patternfly.Components.Layout;
using Outrage.Patternfly.Components.Modal;
using Outrage.Patternfly.Components.Select;
using Outrage.Patternfly.Components.Table;
using Outrage.Patternfly.Components.Tabs;
using Outrage.Patternfly.Components.Toolbar;
using Outrage.Patternfly.Components.Utilities;
using RadZen.Common.DataTransform;
using RadZen.Common.UI;
using RadZen.Common.UI.Components;
using RadZen.DCMQ.App.Messages;
using RadZen.DCMQ.Engine;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.App.Components.QueueStatus
{
	/// <summary>
	/// The component has no markup: BuildRenderTree and the Build* and Add* helpers produce the
	/// whole tree.
	/// </summary>
	public class QueueConfigurationModal : RadzenComponentBase
	{
		/// <summary>
		/// Captured by AddComponentReferenceCapture during rendering, so it stays null until the
		/// first render; every use is null-checked for that reason.
		/// </summary>
		private PatternflyEditModal? modal;
		/// <summary>
		/// The queue definition being edited, or null when no edit is open; BuildBody renders
		/// nothing while it is null.
		/// </summary>
		private QueueDefinitionModel? configuration;
		/// <summary>
		/// Working copy of the model's rules, so adding or removing rows does not change the
		/// model's own collection until SaveAsync assigns this list back.
		/// </summary>
		private List<DataTransformRuleModel> dataTransformRules = new();

		[Inject]
		private ILogger<QueueConfigurationModal> Logger { get; set; } = default!;
		[Inject]
		private IDCMQEngine Engine { get; set; } = default!;

		/// <summary>
		/// False before the first render as well, because modal is still null then.
		/// </summary>
		public bool IsEditing => modal?.Shown ?? false;

		/// <summary>
		/// The order of steps matters: configuration and the rule list are set and a render is
		/// requested before Show, so the modal opens with the new model bound rather than the
		/// previous one. A null DataTransformRules becomes an empty list; otherwise ToList makes a
		/// new list of the same rule objects.
		/// </summary>
		public async Task EditAsync(QueueDefinitionModel model)
		{
			configuration = model;
			dataTransformRules = configuration.DataTransformRules?.ToList() ?? new List<DataTransformRuleModel>();
			await InvokeAsync(StateHasChanged);
			if (modal != null)
				await modal.Show();
		}

		private void AddDataTransformRule(QueueDefinitionModel model)
		{
			// A fresh GUID string becomes RuleID, which the table uses as its RowId, so rows stay
			// distinct even while every other field is still empty.
			dataTransformRules.Add(new DataTransformRuleModel { RuleID = Guid.NewGuid().ToString() });
			StateHasChanged();
		}

		private void RemoveDataTransformRule(QueueDefinitionModel model, DataTransformRuleModel rule)
		{
			// List.Remove drops the first element that Equals the given rule; the model's
			// collection is untouched until save.
			dataTransformRules.Remove(rule);
			StateHasChanged();
		}

		/// <summary>
		/// Hiding the modal does not restore field values: anything already typed has been written
		/// into the model instance passed to EditAsync, and only the working rule list is left
		/// unsaved.
		/// </summary>
		private async Task CancelEditAsync()
		{
			if (modal != null)
				await modal.Hide();
			configuration = null;
		}

		/// <summary>
		/// Wired to OnValidSubmit, so it runs only after the DataAnnotations validator has passed
		/// the model.
		/// </summary>
		private async Task SaveAsync(EditContext editContext)
		{
			try
			{
				if (configuration != null)
				{
					// The rules are written back before the engine call so the reconfiguration
					// includes them.
					configuration.DataTransformRules = dataTransformRules;

					// The stored model is replaced by whatever the engine returns; when that is
					// null, no update message is published, but the success notice below is still
					// raised.
					configuration = await Engine.ReconfigureQueue(configuration);
					if (configuration != null)
					{
						await EventBus.PublishAsync(new QueueConfigurationUpdatedMessage(configuration.QueueID));
					}

					await RaiseSuccess("Queue configuration saved.", null);

				}

				// Hide comes before clearing configuration; clearing first would make BuildBody
				// render an empty body while the modal is still closing.
				if (modal != null)
					await modal.Hide();

				configuration = null;
			}
			catch (Exception ex)
			{
				// On failure the modal stays open and configuration keeps its edits, so the user
				// can correct them and submit again.
				Logger.LogError(ex, "Unable to save queue definition.");
				await RaiseError("Unable to save queue configuration. ", ex.Message);
			}
		}

		/// <summary>
		/// Fixed sequence numbers identify each frame for Blazor's diffing. Body and Footer are
		/// method-group fragments that read configuration each time they render, so they show the
		/// current model.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<PatternflyEditModal>(0);
			builder.AddAttribute(1, "Model", configuration);
			builder.AddAttribute(2, "CreateOnShow", true);
			builder.AddAttribute(3, "Class", "pf-v5-u-h-75vh");
			// SaveAsync takes the EditContext that the edit modal supplies on a valid submit.
			builder.AddAttribute(4, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
			builder.AddAttribute(5, "Annotations", new RenderFragment(annotations =>
			{
				// Enables validation from data annotation attributes on the bound model; the
				// summary and the per-field messages show its results.
				annotations.OpenComponent<DataAnnotationsValidator>(0);
				annotations.CloseComponent();
			}));
			builder.AddAttribute(6, "Header", new RenderFragment(header => header.AddContent(0, "Queue Configuration")));
			builder.AddAttribute(7, "Body", new RenderFragment(BuildBody));
			builder.AddAttribute(8, "Footer", new RenderFragment(BuildFooter));
			// Runs once the modal component instance exists, which is how the modal field gets
			// set.
			builder.AddComponentReferenceCapture(9, value => modal = (PatternflyEditModal)value);
			builder.CloseComponent();
		}

		private void BuildBody(RenderTreeBuilder builder)
		{
			// The lambdas below dereference configuration without checks, so this early return is
			// what keeps them from running against null.
			if (configuration == null)
				return;

			builder.OpenComponent<PatternflyValidationSummary>(0);
			builder.AddAttribute(1, "Class", "pf-v5-u-mb-md");
			builder.CloseComponent();

			builder.OpenComponent<PatternflyStack>(2);
			builder.AddAttribute(3, "ChildContent", new RenderFragment(stack =>
			{
				stack.OpenComponent<PatternflyStackItem>(0);
				// The queue name sits in its own form above the tabs, so it stays visible
				// whichever tab is selected.
				stack.AddAttribute(1, "ChildContent", new RenderFragment(item =>
					AddForm(item, null, form =>
						AddFieldGroup(form, null, "AETitle", editors =>
							AddTextInput(editors, "Queue name", "120", null, configuration.Name, value => configuration.Name = value, () => configuration.Name)))));
				stack.CloseComponent();

				stack.OpenComponent<PatternflyStackItem>(2);
				stack.AddAttribute(3, "ChildContent", new RenderFragment(item =>
				{
					item.OpenComponent<PatternflyTabs>(0);
					item.AddAttribute(1, "style", "min-height:2.5rem;");
					item.AddAttribute(2, "ChildContent", new RenderFragment(BuildTabs));
					item.CloseComponent();
				}));
				stack.CloseComponent();
			}));
			builder.CloseComponent();
		}

		private void BuildTabs(RenderTreeBuilder builder)
		{
			// The tabs appear in the order of these calls.
			AddTab(builder, "local", "Local", BuildLocalTab);
			AddTab(builder, "destination", "Destination", BuildDestinationTab);
			AddTab(builder, "dataTransforms", "Data transforms", BuildDataTransformsTab);
			AddTab(builder, "performance", "Performance", BuildPerformanceTab);
		}

		private void BuildLocalTab(RenderTreeBuilder builder)
		{
			// The AE title input is disabled while "Masquerade as originating AE" is checked. The
			// flag is read on every render, so unchecking it enables the input again.
			AddForm(builder, "pf-v5-u-my-md", form =>
			{
				AddFieldGroup(form, null, null, editors =>
					AddCheckbox(editors, "Masquerade as originating AE", "MasqueradeAETitle", null, configuration.MasqueradeAETitle, value => configuration.MasqueradeAETitle = value));
				AddFieldGroup(form, "AE Title", "LocalAETitle", editors =>
					AddTextInput(editors, "LOCAL_AE", "40", configuration.MasqueradeAETitle, configuration.LocalAETitle, value => configuration.LocalAETitle = value, () => configuration.LocalAETitle));
			});
		}

		private void BuildDestinationTab(RenderTreeBuilder builder)
		{
			// "Ignore SSL policy errors" is disabled whenever RequireTLS is false; for example,
			// with TLS off, the checkbox greys out but keeps its stored value.
			AddForm(builder, "pf-v5-u-my-md", form =>
			{
				AddFieldGroup(form, "AE Title", "RemoteAETitle", editors =>
					AddTextInput(editors, "REMOTE_AE", "40", null, configuration.RemoteAETitle, value => configuration.RemoteAETitle = value, () => configuration.RemoteAETitle));
				AddFieldGroup(form, "Address", "RemoteHost", editors =>
					AddTextInput(editors, "x.x.x.x", "1024", null, configuration.RemoteHost, value => configuration.RemoteHost = value, () => configuration.RemoteHost));
				AddFieldGroup(form, "Port", "RemotePort", editors =>
					AddNumberInput(editors, "11112", null, null, configuration.RemotePort, value => configuration.RemotePort = value, () => configuration.RemotePort));
				AddFieldGroup(form, null, null, editors =>
					AddCheckbox(editors, "Enable SSL/TLS encryption", "RequireTLS", null, configuration.RequireTLS, value => configuration.RequireTLS = value));
				AddFieldGroup(form, null, null, editors =>
					AddCheckbox(editors, "Ignore SSL policy errors", "IgnoreSSLPolicyErrors", !configuration.RequireTLS, configuration.IgnoreSSLPolicyErrors, value => configuration.IgnoreSSLPolicyErrors = value));
			});
		}

		private void BuildDataTransformsTab(RenderTreeBuilder builder)
		{
			// The table lists the working rule list, not the model's collection, so unsaved
			// additions and removals show up at once.
			builder.OpenComponent<PatternflyTable<DataTransformRuleModel, string>>(0);
			builder.AddAttribute(1, "Compact", true);
			builder.AddAttribute(2, "Items", dataTransformRules);
			builder.AddAttribute(3, "RowId", new Func<DataTransformRuleModel, object>(r => r.RuleID));
			builder.AddAttribute(4, "UseSelection", false);
			builder.AddAttribute(5, "Columns", new RenderFragment(columns =>
			{
				AddColumn(columns, "Path");
				AddColumn(columns, "Element");
				AddColumn(columns, "Action");
				AddColumn(columns, "Value");
				// An untitled fifth column gives the delete button a header cell, so the five
				// cells built by BuildRuleRow line up with five headers.
				AddColumn(columns, null);
			}));
			// Each rule's row is built by BuildRuleRow; the cell count there must stay in step
			// with the columns above.
			builder.AddAttribute(6, "RowTemplate", new RenderFragment<DataTransformRuleModel>(rule => row => BuildRuleRow(row, rule)));
			builder.AddAttribute(7, "NoItemsMessage", new RenderFragment(message =>
				message.AddMarkupContent(0, "<div class=\"pf-v5-u-m-md\">No data transforms have been defined.</div>")));
			builder.CloseComponent();

			builder.OpenComponent<PatternflyToolbar>(8);
			builder.AddAttribute(9, "ChildContent", new RenderFragment(toolbar =>
			{
				toolbar.OpenComponent<PatternflyToolbarItem>(0);
				toolbar.AddAttribute(1, "ChildContent", new RenderFragment(item =>
				{
					item.OpenComponent<PatternflyButton>(0);
					item.AddAttribute(1, "Color", ButtonColor.Primary);
					// Adds a blank rule with a new GUID, which appears in the table on the next
					// render.
					item.AddAttribute(2, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddDataTransformRule(configuration)));
					item.AddAttribute(3, "Icon", "plus");
					item.AddAttribute(4, "ChildContent", new RenderFragment(content => content.AddContent(0, "Rule")));
					item.CloseComponent();
				}));
				toolbar.CloseComponent();
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// The editors bind to the rule object itself, which is also held in dataTransformRules, so
		/// edits reach the saved list without any extra copying.
		/// </summary>
		private void BuildRuleRow(RenderTreeBuilder builder, DataTransformRuleModel rule)
		{
			AddCell(builder, cell =>
				AddFieldGroup(cell, null, null, editors =>
					AddTextInput(editors, "DicomTag/Path", "500", null, rule.TagPath, value => rule.TagPath = value, () => rule.TagPath)));

			AddCell(builder, cell =>
				AddFieldGroup(cell, null, null, editors =>
					AddTextInput(editors, "DicomTagName", "200", null, rule.TagName, value => rule.TagName = value, () => rule.TagName)));

			AddCell(builder, cell =>
				AddFieldGroup(cell, null, null, editors =>
					AddSelect<string>(editors, dataTransformActionNames, rule.ActionName, value => rule.ActionName = value, () => rule.ActionName)));

			AddCell(builder, cell =>
				AddFieldGroup(cell, null, null, editors =>
					AddTextInput(editors, null, "200", string.IsNullOrEmpty(rule.ActionName) || !actionsRequiringValue.Contains(rule.ActionName), rule.Value, value => rule.Value = value, () => rule.Value)));

			AddCell(builder, cell =>
			{
				cell.OpenComponent<PatternflyButton>(0);
				cell.AddAttribute(1, "Color", ButtonColor.Plain);
				cell.AddAttribute(2, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveDataTransformRule(configuration, rule)));
				// Stops the click from bubbling up to the surrounding table row.
				cell.AddEventStopPropagationAttribute(3, "onclick", true);
				cell.AddAttribute(4, "ChildContent", new RenderFragment(content =>
				{
					content.OpenComponent<Icon>(0);
					content.AddAttribute(1, "Name", "trash");
					content.CloseComponent();
				}));
				cell.CloseComponent();
			});
		}

		/// <summary>
		/// Most settings are selects fed from the shared selectItems lists. The idle C-ECHO
		/// interval reuses MinSendDurationItems, so both selects offer the same choices.
		/// </summary>
		private void BuildPerformanceTab(RenderTreeBuilder builder)
		{
			AddForm(builder, "pf-v5-u-my-md", form =>
			{
				AddFieldGroup(form, "Minimum send duration", "MinSendDurationSecs", editors =>
					AddSelect<int>(editors, selectItems.MinSendDurationItems, configuration.MinSendDurationSecs, value => configuration.MinSendDurationSecs = value, () => configuration.MinSendDurationSecs));
				AddFieldGroup(form, "Maximum number of retries", "MaxRetries", editors =>
					AddSelect<int>(editors, selectItems.MaxRetriesItems, configuration.MaxRetries, value => configuration.MaxRetries = value, () => configuration.MaxRetries));
				AddFieldGroup(form, "Idle Wait Interval (ms)", "IdleWaitIntervalMillisecs", editors =>
					AddNumberInput(editors, null, "500", "180000", configuration.IdleWaitIntervalMillisecs, value => configuration.IdleWaitIntervalMillisecs = value, () => configuration.IdleWaitIntervalMillisecs));
				AddFieldGroup(form, "Idle C-ECHO Interval", "IdleEchoIntervalSeconds", editors =>
					AddSelect<int>(editors, selectItems.MinSendDurationItems, configuration.IdleEchoIntervalSecs, value => configuration.IdleEchoIntervalSecs = value, () => configuration.IdleEchoIntervalSecs));
				AddFieldGroup(form, "Maximum transmission rate", "TransmissionRate", editors =>
					AddSelect<string>(editors, selectItems.MaxTransmissionRateItems, configuration.TransmissionRate, value => configuration.TransmissionRate = value, () => configuration.TransmissionRate));
				AddFieldGroup(form, "Asynchronous operations invoked", "MaxAsyncOpsInvoked", editors =>
					AddSelect<int>(editors, selectItems.MaxAsyncOpsItems, configuration.MaxAsyncOpsInvoked, value => configuration.MaxAsyncOpsInvoked = value, () => configuration.MaxAsyncOpsInvoked));
				AddFieldGroup(form, "Asynchronous operations performed", "MaxAsyncOpsPerformed", editors =>
					AddSelect<int>(editors, selectItems.MaxAsyncOpsItems, configuration.MaxAsyncOpsPerformed, value => configuration.MaxAsyncOpsPerformed = value, () => configuration.MaxAsyncOpsPerformed));
				AddFieldGroup(form, "Send Timeout", "SendTimeoutSecs", editors =>
					AddSelect<int>(editors, selectItems.SendTimeOutItems, configuration.SendTimeoutSecs, value => configuration.SendTimeoutSecs = value, () => configuration.SendTimeoutSecs));
				AddFieldGroup(form, "Maximum number of PDVs per PDU", "MaxPDVsPerPDU", editors =>
					AddSelect<int>(editors, selectItems.MaxPDVsPerPDUItems, configuration.MaxPDVsPerPDU, value => configuration.MaxPDVsPerPDU = value, () => configuration.MaxPDVsPerPDU));
				AddFieldGroup(form, null, null, editors =>
					AddCheckbox(editors, "Enable TCP No Delay", "EnableTCPNoDelay", null, configuration.EnableTCPNoDelay, value => configuration.EnableTCPNoDelay = value));
			});
		}

		private void BuildFooter(RenderTreeBuilder builder)
		{
			builder.OpenComponent<PatternflyActionList>(0);
			builder.AddAttribute(1, "ChildContent", new RenderFragment(actions =>
			{
				actions.OpenComponent<PatternflyAction>(0);
				// A submit button, so Save goes through form validation and reaches SaveAsync only
				// through OnValidSubmit.
				actions.AddAttribute(1, "Type", "submit");
				actions.AddAttribute(2, "Color", ButtonColor.Primary);
				actions.AddAttribute(3, "ChildContent", new RenderFragment(content => content.AddContent(0, "Save")));
				actions.CloseComponent();

				actions.OpenComponent<PatternflyAction>(4);
				// A plain button, so Cancel calls CancelEditAsync without submitting the form or
				// running validation.
				actions.AddAttribute(5, "Type", "button");
				actions.AddAttribute(6, "Color", ButtonColor.Secondary);
				actions.AddAttribute(7, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEditAsync));
				actions.AddAttribute(8, "ChildContent", new RenderFragment(content => content.AddContent(0, "Cancel")));
				actions.CloseComponent();
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// The content fragment becomes the tab's ChildContent and is only rendered by the tab
		/// component.
		/// </summary>
		private static void AddTab(RenderTreeBuilder builder, string tabId, string title, RenderFragment content)
		{
			builder.OpenComponent<PatternflyTab>(0);
			builder.AddAttribute(1, "TabId", tabId);
			builder.AddAttribute(2, "Title", title);
			builder.AddAttribute(3, "ChildContent", content);
			builder.CloseComponent();
		}

		private static void AddForm(RenderTreeBuilder builder, string? cssClass, RenderFragment content)
		{
			builder.OpenComponent<PatternflyForm>(0);
			// The Class attribute is omitted when cssClass is null, so the form falls back to its
			// default styling.
			if (cssClass != null)
				builder.AddAttribute(1, "Class", cssClass);
			builder.AddAttribute(2, "ChildContent", content);
			builder.CloseComponent();
		}

		private static void AddFieldGroup(RenderTreeBuilder builder, string? label, string? name, RenderFragment editors)
		{
			builder.OpenComponent<PatternflyFieldGroup>(0);
			// Label and Name are each added only when given; the checkbox groups pass both as null
			// and rely on the checkbox's own label instead.
			if (label != null)
				builder.AddAttribute(1, "Label", label);
			if (name != null)
				builder.AddAttribute(2, "Name", name);
			builder.AddAttribute(3, "Editors", editors);
			builder.CloseComponent();
		}

		private static void AddColumn(RenderTreeBuilder builder, string? title)
		{
			builder.OpenComponent<TableColumn>(0);
			// A null title adds no child content and leaves an empty header cell.
			if (title != null)
				builder.AddAttribute(1, "ChildContent", new RenderFragment(content => content.AddContent(0, title)));
			builder.CloseComponent();
		}

		private static void AddCell(RenderTreeBuilder builder, RenderFragment content)
		{
			builder.OpenComponent<TableCell>(0);
			builder.AddAttribute(1, "ChildContent", content);
			builder.CloseComponent();
		}

		/// <summary>
		/// The Value, ValueChanged and ValueExpression triple is Blazor's two-way binding form: the
		/// setter lambda updates the model, and the expression names the field for the EditContext.
		/// The same expression is then given to the validation message placed after the input.
		/// </summary>
		private void AddTextInput(RenderTreeBuilder builder, string? placeholder, string maxLength, bool? disabled, string? value, Action<string?> setter, Expression<Func<string?>> field)
		{
			builder.OpenComponent<PatternflyInputText>(0);
			if (placeholder != null)
				builder.AddAttribute(1, "placeholder", placeholder);
			builder.AddAttribute(2, "maxlength", maxLength);
			// A null disabled omits the attribute, while false adds it with a false value; the
			// local AE title and rule Value inputs use that to switch on and off.
			if (disabled.HasValue)
				builder.AddAttribute(3, "disabled", disabled.Value);
			builder.AddAttribute(4, "Value", value);
			builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<string?>(this, setter));
			builder.AddAttribute(6, "ValueExpression", field);
			builder.CloseComponent();
			AddValidationMessage(builder, field);
		}

		private void AddNumberInput(RenderTreeBuilder builder, string? placeholder, string? min, string? max, int value, Action<int> setter, Expression<Func<int>> field)
		{
			// min and max arrive as strings and are added only when non-null; both are HTML
			// attributes, with the same binding triple as text inputs.
			builder.OpenComponent<PatternflyInputNumber<int>>(0);
			if (placeholder != null)
				builder.AddAttribute(1, "placeholder", placeholder);
			if (min != null)
				builder.AddAttribute(2, "min", min);
			if (max != null)
				builder.AddAttribute(3, "max", max);
			builder.AddAttribute(4, "Value", value);
			builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<int>(this, setter));
			builder.AddAttribute(6, "ValueExpression", field);
			builder.CloseComponent();
			AddValidationMessage(builder, field);
		}

		/// <summary>
		/// No ValueExpression is passed and no validation message is added, so checkbox values are
		/// not shown as validated fields.
		/// </summary>
		private void AddCheckbox(RenderTreeBuilder builder, string label, string name, bool? disabled, bool value, Action<bool> setter)
		{
			builder.OpenComponent<PatternflyCheckbox>(0);
			builder.AddAttribute(1, "Label", label);
			builder.AddAttribute(2, "Name", name);
			if (disabled.HasValue)
				builder.AddAttribute(3, "Disabled", disabled);
			builder.AddAttribute(4, "Value", value);
			builder.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, setter));
			builder.CloseComponent();
		}

		/// <summary>
		/// The select binds through SelectedKey and SelectedKeyChanged; the field expression goes
		/// only to the validation message, not to the select itself.
		/// </summary>
		private void AddSelect<TKey>(RenderTreeBuilder builder, IEnumerable<KeyValuePair<TKey, string>> options, TKey selectedKey, Action<TKey> setter, Expression<Func<TKey>> field) where TKey : notnull
		{
			builder.OpenComponent<PatternflySelect<TKey, string>>(0);
			builder.AddAttribute(1, "Options", options);
			builder.AddAttribute(2, "SelectedKey", selectedKey);
			builder.AddAttribute(3, "SelectedKeyChanged", EventCallback.Factory.Create<TKey>(this, setter));
			builder.CloseComponent();
			AddValidationMessage(builder, field);
		}

		/// <summary>
		/// Shows the validation messages for the single field that the expression identifies.
		/// </summary>
		private static void AddValidationMessage<TValue>(RenderTreeBuilder builder, Expression<Func<TValue>> field)
		{
			builder.OpenComponent<PatternflyValidationMessage<TValue>>(0);
			builder.AddAttribute(1, "For", field);
			builder.CloseComponent();
		}

		/// <summary>
		/// One instance shared by every modal, supplying the key and label option lists for the
		/// performance selects.
		/// </summary>
		private readonly static ConfigurationSelectItems selectItems = new();
		/// <summary>
		/// Each key is the enum name stored in a rule's ActionName, and each label is Humanizer's
		/// readable form of that name; the list order is the dropdown order.
		/// </summary>
		private readonly static List<KeyValuePair<string, string>> dataTransformActionNames = new()
		{
			new KeyValuePair<string, string>(DicomDataTransformAction.UpsertWithFixedTextValue.ToString(), DicomDataTransformAction.UpsertWithFixedTextValue.Humanize()),
			new KeyValuePair<string,string>(DicomDataTransformAction.UpsertWithRandomTextValue.ToString(), DicomDataTransformAction.UpsertWithRandomTextValue.Humanize()),
			new KeyValuePair<string,string>(DicomDataTransformAction.UpsertWithppDeIdentifiedTextValue.ToString(), DicomDataTransformAction.UpsertWithppDeIdentifiedTextValue.Humanize()),
			new KeyValuePair<string,string>(DicomDataTransformAction.UpsertWithCleanedTextValue.ToString(), DicomDataTransformAction.UpsertWithCleanedTextValue.Humanize()),
			new KeyValuePair<string,string>(DicomDataTransformAction.AsPatientNameAnonymizedValue.ToString(),DicomDataTransformAction.AsPatientNameAnonymizedValue.Humanize()),
			new KeyValuePair<string,string>(DicomDataTransformAction.AsRoundedDateValue.ToString(),DicomDataTransformAction.AsRoundedDateValue.Humanize()),
			new KeyValuePair<string,string>(DicomDataTransformAction.AsPseudoDateValue.ToString(),DicomDataTransformAction.AsPseudoDateValue.Humanize()),
			new KeyValuePair<string,string>(DicomDataTransformAction.AsPseudoIDValue.ToString(),DicomDataTransformAction.AsPseudoIDValue.Humanize()),
			new KeyValuePair<string,string>(DicomDataTransformAction.DropElement.ToString(), DicomDataTransformAction.DropElement.Humanize()),
			new KeyValuePair<string,string>(DicomDataTransformAction.AsPseudoUIDValue.ToString(), DicomDataTransformAction.AsPseudoUIDValue.Humanize())
		};

		/// <summary>
		/// The actions for which the Value input is enabled; entries are compared as enum name
		/// strings, so they must match the keys in dataTransformActionNames.
		/// </summary>
		private readonly static string[] actionsRequiringValue = new string[]
		{
			DicomDataTransformAction.UpsertWithFixedTextValue.ToString(),
			DicomDataTransformAction.UpsertWithRandomTextValue.ToString(),
			DicomDataTransformAction.UpsertWithppDeIdentifiedTextValue.ToString(),
			DicomDataTransformAction.UpsertWithCleanedTextValue.ToString()
		};
	}
}
