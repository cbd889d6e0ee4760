using System.Threading;
using System.Threading.Tasks;

namespace ObteFen.Plugin.SDK;

/// <summary>
/// The hub every plugin publishes into and subscribes from — the core ObteFen runtime implementation
/// is a concrete <c>InMemoryEventBus</c>, deliberately separate from this contracts assembly so
/// plugins referencing only the SDK never pull in pipeline/lifecycle machinery they don't need.
/// </summary>
/// <remarks>
/// Plugins depend only on the SDK — never on the runtime implementation directly.
/// </remarks>
public interface IEventBus
{
    /// <summary>
    /// Hands <paramref name="evt"/> to every current subscriber for its <see cref="DeviceEvent.Type"/>, awaiting each
    /// subscriber sequentially so the events preserve original publishing order, per spec.
    /// </summary>
    ValueTask PublishAsync(DeviceEvent evt, CancellationToken ct = default);

    /// <summary>
    /// Registers <paramref name="handler"/> for events of the given <paramref name="type"/>.
    /// Dispose of the returned handle to stop receiving (resources should always be cleaned up by the plugin that holds them).
    /// </summary>
    System.IDisposable Subscribe(string type, System.Func<DeviceEvent, CancellationToken, ValueTask> handler);

    /// <summary>
    /// How many currently-active subscribers exist for a given <paramref name="type"/>.
    /// </summary>
    /// <remarks>Diagnostics/readiness probes (e.g. checking a configured processor-plugin pipeline actually has something
    /// subscribed before treating it as live) — defaults to 0 so any pre-existing custom <see cref="IEventBus"/>
    /// implementation (including test doubles) keeps compiling without change.</remarks>
    int SubscriberCount(string type) => 0;
}
