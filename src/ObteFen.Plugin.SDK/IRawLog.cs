using System.Threading;
using System.Threading.Tasks;

namespace ObteFen.Plugin.SDK;

/// <summary>
/// The plugin's raw device log: every line a device sends, kept apart from the plugin log so it
/// can be replayed or audited later.
/// </summary>
public interface IRawLog
{
    Task WriteLineAsync(string line, CancellationToken ct);

    /// <summary>A connection-level event (e.g. a clean close), marked apart from device lines.</summary>
    Task SystemEventAsync(string message, CancellationToken ct);

    /// <summary>Synchronous, so it can be called from a catch block without awaiting.</summary>
    void LogException(System.Exception ex, string message);
}
