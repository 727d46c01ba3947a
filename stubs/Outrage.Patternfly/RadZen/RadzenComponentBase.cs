// Stand-in for the RadZen common UI library: base of the app's components (event bus, notifications, descendants).
#pragma warning disable BL0006
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Outrage.EventBus;
using Outrage.Patternfly.Components.Utilities.Enumerations;

namespace RadZen.Common.UI.Components;

// Published on the session's own event bus, so a notification shows only in that session.
public class Notification(AlertColor color, string title, string? message)
{
	public AlertColor Color { get; } = color;
	public string Title { get; } = title;
	public string? Message { get; } = message;
}

public abstract class RadzenComponentBase : ComponentBase, IDisposable
{
	const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
	static readonly FieldInfo HandleField = typeof(ComponentBase).GetField("_renderHandle", Private)!;
	static readonly FieldInfo RendererField = typeof(RenderHandle).GetField("_renderer", Private)!;
	static readonly FieldInfo IdField = typeof(RenderHandle).GetField("_componentId", Private)!;
	static readonly MethodInfo FramesMethod = typeof(Renderer).GetMethod("GetCurrentRenderTreeFrames", Private)!;
	readonly List<IDisposable> subscriptions = new();

	[Inject] protected IEventBus EventBus { get; set; } = default!;

	protected void Subscribe<T>(Func<EventContext, T, Task> handler) => subscriptions.Add(EventBus.Subscribe(handler));

	protected Task RaiseError(string title, string? message) =>
		EventBus.PublishAsync(new Notification(AlertColor.Danger, title, message));

	protected Task RaiseSuccess(string title, string? message = null) =>
		EventBus.PublishAsync(new Notification(AlertColor.Success, title, message));

	// Walks the renderer's current frames of this component and of every component inside it.
	protected IEnumerable<T> FindAllDescendants<T>()
	{
		var handle = HandleField.GetValue(this)!;
		var renderer = RendererField.GetValue(handle);
		var found = new List<T>();
		void Walk(int componentId)
		{
			var frames = (ArrayRange<RenderTreeFrame>)FramesMethod.Invoke(renderer, [componentId])!;
			for (var i = 0; i < frames.Count; i++)
			{
				var frame = frames.Array[i];
				if (frame.FrameType != RenderTreeFrameType.Component || frame.Component == null) continue;
				if (frame.Component is T t) found.Add(t);
				Walk(frame.ComponentId);
			}
		}
		Walk((int)IdField.GetValue(handle)!);
		return found;
	}

	protected virtual void OnDispose() { }

	public void Dispose()
	{
		subscriptions.ForEach(s => s.Dispose());
		subscriptions.Clear();
		OnDispose();
	}
}
