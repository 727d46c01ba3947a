// Stand-in for the Patternfly component library: the enumerations and exception its components take.
namespace Outrage.Patternfly.Components.Button { public enum ButtonColor { Primary, Secondary, Tertiary, Danger, Warning, Link, Plain, Control, Default, Info } }
namespace Outrage.Patternfly.Components.Utilities.Enumerations
{
	public enum AlertColor { Info, Success, Warning, Danger }
	public enum LabelColor { Grey, Blue, Green, Orange, Red, Purple, Cyan, Gold }
}
namespace Outrage.Patternfly.Components.Modal
{
	public enum ConfirmationEnum { Confirm, ConfirmDecline }
	// Thrown by a modal's submit or confirm handler: the modal shows the message and stays open.
	public class ActionModalException(string message, Exception? inner = null) : Exception(message, inner) { }
}
namespace Outrage.Patternfly.Components.Table { public enum TableFallbackPoint { None, Medium, Large } }
namespace Outrage.Patternfly.Components.Toolbar { public enum ToolbarItemType { Default, SearchFilter } }
namespace Outrage.Patternfly.Components.Dropdown { public enum DropdownStyle { Default, Kebab } }
