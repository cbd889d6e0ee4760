namespace ObteFen.Plugin.SDK;

/// <summary>
/// Metadata a plugin DLL can ship as an embedded <c>plugin.json</c> resource, letting the host discover
/// and identify it without instantiating arbitrary types first — spec §3.3.
/// </summary>
/// <remarks>Plugins may optionally <see cref="Sha256"/>-pin the expected build hash for file-level
/// integrity defense: spec §8 — Security considerations.</remarks>
public sealed record PluginManifest
{
    /// <summary>
    /// Id, Name, Version, EntryType and Assembly are required, so object-initializer construction
    /// fails to compile without them.
    /// </summary>
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Version { get; init; }

    /// <summary>Fully-qualified type name implementing <see cref="IPlugin"/>.</summary>
    /// <remarks>Fully-qualified rather than a short alias so host-side loaders can instantiate without any registry/config lookup.</remarks>
    public required string EntryType { get; init; }

    /// <summary>Assembly containing the plugin entry type.</summary>
    /// <remarks>Saves the loader a reflection scan when the plugin is already known.</remarks>
    public required string Assembly { get; init; }

    /// <summary>
    /// Description and Author are optional and may be null; readers must handle their absence.
    /// </summary>
    public string? Description { get; init; }

    public string? Author { get; init; }

    /// <summary>
    /// Optional; when null, the manifest pins no build hash.
    /// </summary>
    public string? Sha256 { get; init; }
}
