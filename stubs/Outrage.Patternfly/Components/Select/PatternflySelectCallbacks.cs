// Stand-in for the Patternfly component library: lets SelectedKeyChanged of an int-keyed select take a plain
// method group (void M(int)), which Razor passes to the non-generic EventCallback.Factory.Create.
using Microsoft.AspNetCore.Components;

namespace Outrage.Patternfly.Components.Select;

public static class PatternflySelectCallbacks
{
	public static EventCallback<int> Create(this EventCallbackFactory factory, object receiver, Action<int> callback) =>
		factory.Create<int>(receiver, callback);
}
