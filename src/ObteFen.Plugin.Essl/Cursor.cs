namespace ObteFen.Plugin.Essl;

/// <summary>
/// Incremental-sync state: the max observed punch time plus the natural keys
/// already emitted. <c>LastTime</c> null means "never synced".
/// </summary>
internal sealed record Cursor(DateTime? LastTime, HashSet<string> SeenKeys)
{
    /// <summary>
    /// A fresh set on every access, so callers adding keys never share state between empty cursors.
    /// </summary>
    public static Cursor Empty => new(null, new HashSet<string>());
}
