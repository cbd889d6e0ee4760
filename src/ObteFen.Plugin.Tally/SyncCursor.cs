namespace ObteFen.Plugin.Tally;

/// <summary>
/// Incremental-sync cursor: the company, the high-water AlterIDs and a short,
/// bounded window of recently published record keys.
/// </summary>
internal sealed record SyncCursor(
    string? Company,
    long VoucherAlterId,
    long MasterAlterId,
    IReadOnlyList<string> RecentKeys)
{
    /// <summary>
    /// Upper bound on the overlap window; once it is exceeded, the oldest keys are dropped first.
    /// </summary>
    public const int MaxRecentKeys = 5000;

    public static SyncCursor Empty => new(null, 0, 0, Array.Empty<string>());

    /// <summary>
    /// A cursor that has only recent keys still counts as seeded, even while both AlterIDs are
    /// zero.
    /// </summary>
    public bool IsSeeded => VoucherAlterId > 0 || MasterAlterId > 0 || RecentKeys.Count > 0;

    /// <summary>Append freshly published record keys and bound the window.</summary>
    public SyncCursor WithKeys(IEnumerable<string> keys)
    {
        // Duplicates are kept as they come, so one key appended twice takes two slots in the
        // window.
        var merged = RecentKeys.Concat(keys).ToList();
        if (merged.Count > MaxRecentKeys)
        {
            // Keep the most recent keys.
            merged = merged.Skip(merged.Count - MaxRecentKeys).ToList();
        }
        return this with { RecentKeys = merged };
    }
}
