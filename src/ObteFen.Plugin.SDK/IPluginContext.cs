using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugin.SDK;

/// <summary>
/// What the host hands a plugin's <see cref="IPlugin.StartAsync"/> — the stable API surface a plugin is allowed to depend on,
/// per spec §7.3's "plugins depend only on contracts, never internals" rule.
/// </summary>
/// <remarks>Plugins depend only on contracts, never internals: spec §7.</remarks>
public interface IPluginContext
{
    /// <summary>
    /// Bus, Logger and Configuration are get-only, so a plugin reads them from the context and
    /// cannot replace them.
    /// </summary>
    IEventBus Bus { get; }

    ILogger Logger { get; }

    /// <summary>Per-plugin configuration values, sourced from <c>plugin.json</c>-adjacent config files.</summary>
    /// <remarks>Per-plugin scoped rather than the whole settings dictionary so one plugin can't accidentally (or deliberately)
    /// read another plugin's configuration.</remarks>
    IReadOnlyDictionary<string, string> Configuration { get; }

    /// <summary>A header line written at the top of each raw-log session; null or empty for none.</summary>
    string? SerialHeader { get; }

    IRawLog RawLog { get; }
}
