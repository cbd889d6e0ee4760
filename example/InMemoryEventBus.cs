using ObteFen.Plugin.SDK;

namespace ObteFen.Example;

/// <summary>
/// The host's bus: a publish awaits each current subscriber of the event's Type in turn; a
/// subscriber with a null type receives every event.
/// </summary>
public sealed class InMemoryEventBus : IEventBus
{
    private readonly object _lock = new();
    private readonly List<(string? Type, Func<DeviceEvent, CancellationToken, ValueTask> Handler)> _subs = new();

    public async ValueTask PublishAsync(DeviceEvent evt, CancellationToken ct = default)
    {
        // A snapshot, so a handler that subscribes or unsubscribes does not disturb this publish.
        (string? Type, Func<DeviceEvent, CancellationToken, ValueTask> Handler)[] current;
        lock (_lock) current = _subs.ToArray();
        foreach (var (type, handler) in current)
            if (type is null || type == evt.Type)
                await handler(evt, ct);
    }

    public IDisposable Subscribe(string? type, Func<DeviceEvent, CancellationToken, ValueTask> handler)
    {
        var sub = (type, handler);
        lock (_lock) _subs.Add(sub);
        return new Unsubscriber(() => { lock (_lock) _subs.Remove(sub); });
    }

    private sealed class Unsubscriber(Action remove) : IDisposable
    {
        public void Dispose() => remove();
    }
}
