using System.Threading;
using System.Threading.Tasks;

namespace ObteFen.Plugin.SDK;

/// <summary>
/// Base contract every ObteFen plugin implements, input, processing and output alike — the host discovers and
/// manages all three through this single shape, per spec §1.1's role taxonomy.
/// </summary>
/// <remarks>
/// The base plugin contract all bridge plugins inherit. Three categories share it:
/// <list type="bullet">
/// <item>
/// <term>Input plugins</term>
/// <description>Connect to devices/sources and convert raw data into internal <see cref="DeviceEvent"/> objects.
/// Push them onto the event bus via <see cref="IPluginContext.Bus"/>.</description>
/// </item>
/// <item>
/// <term>Processing plugins</term>
/// <description>Filter, edit, batch, or otherwise transform events — typically subscribing upstream via
/// <see cref="IEventBus.Subscribe"/> and publishing a new (or modified copy) downstream.</description>
/// </item>
/// <item>
/// <term>Output plugins</term>
/// <description>Consume processed events and deliver them to the configured destination/s — the terminus of a pipeline branch.</description>
/// </item>
/// </list>
/// </remarks>
public interface IPlugin : System.IAsyncDisposable
{
    /// <remarks>Manifest-style identifier that all supported plugins provide — spec §3.3.</remarks>
    string Id { get; }

    /// <summary>Called by the host once, after the plugin has been discovered; plugins connect to devices, open queues, subscribe to the event bus, etc.</summary>
    Task StartAsync(IPluginContext context, CancellationToken ct);

    /// <summary>Called by the host during graceful shutdown; plugins flush buffered data and release live resources.</summary>
    Task StopAsync(CancellationToken ct);
}
