namespace ObteFen.Plugin.Tally.Xml;

/// <summary>
/// Parsed inventory line.
/// </summary>
internal sealed record InventoryEntry(
    string Item,
    decimal? Quantity,
    string? Unit,
    decimal? Rate,
    decimal? Amount,
    string? Godown,
    string? Batch);
