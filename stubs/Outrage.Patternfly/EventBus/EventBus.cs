// Stand-in for the Outrage event bus: in-process publish/subscribe by message type.
namespace Outrage.EventBus;

public class EventContext { }

public interface IEventBus
{
	Task PublishAsync<T>(T message);
	IDisposable Subscribe<T>(Func<EventContext, T, Task> handler);
}

public class EventBus : IEventBus
{
	readonly List<(Type Type, Func<EventContext, object, Task> Handler)> subscriptions = new();

	public async Task PublishAsync<T>(T message)
	{
		Func<EventContext, object, Task>[] handlers;
		lock (subscriptions) handlers = subscriptions.Where(s => s.Type.IsInstanceOfType(message)).Select(s => s.Handler).ToArray();
		foreach (var handler in handlers)
			await handler(new EventContext(), message!);
	}

	public IDisposable Subscribe<T>(Func<EventContext, T, Task> handler)
	{
		(Type, Func<EventContext, object, Task>) entry = (typeof(T), (c, m) => handler(c, (T)m));
		lock (subscriptions) subscriptions.Add(entry);
		return new Subscription(() => { lock (subscriptions) subscriptions.Remove(entry); });
	}

	sealed class Subscription(Action dispose) : IDisposable
	{
		public void Dispose() => dispose();
	}
}
