using System.Collections.Generic;

namespace ObteFen.Plugin.SDK;

/// <summary>
/// A single message flowing through the ObteFen runtime — produced by an input plugin, transformed by
/// processing plugins, delivered by an output plugin.
/// </summary>
/// <remarks>
/// <para>
/// Immutable by convention: plugins that transform an event <see langword="with"/>-produce a new one rather
/// than mutating the incoming instance, so every plugin can safely hold a reference while inspecting it.
/// </para>
/// <para>
/// <see cref="Data"/> deliberately allows nested values (numbers, strings, or a further
/// <see cref="IReadOnlyDictionary{TKey,TValue}"/>) rather than forcing a flat bag-of-strings model — sensor
/// readings and command payloads are naturally hierarchical, and inputs/outputs translate to and from whatever
/// hierarchical format the real device speaks.
/// </para>
/// </remarks>
public sealed record DeviceEvent
{
    /// <summary>
    /// Defaults to a fresh GUID in "N" format (32 hex digits, no hyphens), so every event gets a
    /// unique id unless a producer sets one; a `with` copy keeps the original's id.
    /// </summary>
    public string Id { get; init; } = System.Guid.NewGuid().ToString("N");
    /// <summary>
    /// Required, so an event cannot be built without naming where it came from and what kind it is.
    /// </summary>
    public required string Source { get; init; }
    public required string Type { get; init; }

    // Initialized to an empty dictionary (rather than left null) so consumers indexing into Data directly
    // don't need a null check just to handle an event with no payload.
    public IReadOnlyDictionary<string, object> Data { get; init; } = new Dictionary<string, object>();
    /// <summary>
    /// Stamped with the current UTC time when the object is created; a `with` copy keeps the
    /// original timestamp unless it is overridden.
    /// </summary>
    public System.DateTimeOffset TimestampUtc { get; init; } = System.DateTimeOffset.UtcNow;
}
