using System.Text.Json;

namespace ObteFen.Plugin.Essl;

/// <summary>
/// Persists the incremental-sync cursor: the max observed punch time plus the set of
/// already-emitted natural keys. One file per host under the plugin's data dir,
/// written atomically (temp + move). Never throws: a damaged file degrades to a
/// longer backfill.
/// </summary>
internal sealed class CursorStore
{
    private readonly string _path;

    public CursorStore(string pluginId, string host)
    {
        // An empty variable counts as unset and falls back to the shared application-data folder.
        var root = Environment.GetEnvironmentVariable("OBTEFEN_DATA");
        var dir = Path.Combine(
            root is { Length: > 0 }
                ? root
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ObteFen Gateway"),
            pluginId);
        // Creates the folder up front; a failure here throws from the constructor, unlike Load and
        // Save.
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, Sanitize(host) + ".cursor.json");
    }

    /// <summary>Missing/unreadable/corrupt file -> empty cursor: backfill, never crash.</summary>
    public Cursor Load()
    {
        try
        {
            if (!File.Exists(_path)) return Cursor.Empty;
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_path));
            // A file without a time is treated as never synced, even if it lists keys.
            if (dto?.LastTime == null) return Cursor.Empty;
            // Keys may be absent in the file; an empty set keeps callers free of null checks.
            return new Cursor(dto.LastTime, dto.SeenKeys?.ToHashSet() ?? new HashSet<string>());
        }
        catch
        {
            return Cursor.Empty;
        }
    }

    public void Save(Cursor cursor)
    {
        try
        {
            var dto = new Dto { LastTime = cursor.LastTime, SeenKeys = cursor.SeenKeys.ToArray() };
            // The temp file sits beside the target so the move stays on one volume, and a crash
            // mid-write leaves the previous cursor intact.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(dto));
            File.Move(tmp, _path, overwrite: true);
        }
        catch
        {
            // Best-effort: a lost save only means a longer re-sync on restart.
        }
    }

    private static string Sanitize(string host)
    {
        // Each invalid character becomes '_', so two hosts differing only in such characters share
        // one cursor file.
        foreach (var c in Path.GetInvalidFileNameChars()) host = host.Replace(c, '_');
        return host;
    }

    private sealed class Dto
    {
        public DateTime? LastTime { get; set; }
        public string[]? SeenKeys { get; set; }
    }
}
