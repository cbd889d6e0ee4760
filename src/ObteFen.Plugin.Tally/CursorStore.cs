/*
 * Stores a sync cursor as a JSON file, one per plugin id and host/port pair, and reads it back.
 * The constructor fixes the path and creates its directory; Load and Save then use that path
 * through the private Dto. Load falls back to the empty cursor on any error, and Save swallows its
 * errors.
 */
using System.Text.Json;

namespace ObteFen.Plugin.Tally;

/// <summary>
/// Persists the incremental cursor per (plugin, host, port) under the configured
/// data directory root. The overlap keys are a short sliding window, not unbounded.
/// </summary>
internal sealed class CursorStore
{
    private readonly string _path;

    public CursorStore(string pluginId, string host, int port)
    {
        var configured = Environment.GetEnvironmentVariable("OBTEFEN_DATA");
        // An unset or empty OBTEFEN_DATA falls back to the common application data folder.
        var root = !string.IsNullOrEmpty(configured)
                   ? configured
                   : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                       "ObteFen Gateway");
        var dir = Path.Combine(root, pluginId);
        Directory.CreateDirectory(dir);
        // Characters invalid in file names become underscores, so host "a/b" with port 9000 gives
        // "a_b_9000.cursor.json".
        _path = Path.Combine(dir, Sanitize($"{host}_{port}") + ".cursor.json");
    }

    public SyncCursor Load()
    {
        try
        {
            if (!File.Exists(_path)) return SyncCursor.Empty;
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_path));
            if (dto is null) return SyncCursor.Empty;
            // A file without RecentKeys loads with an empty window rather than null.
            return new SyncCursor(dto.Company, dto.VoucherAlterId, dto.MasterAlterId,
                dto.RecentKeys ?? Array.Empty<string>());
        }
        catch { return SyncCursor.Empty; }
    }

    public void Save(SyncCursor cursor)
    {
        try
        {
            var dto = new Dto
            {
                Company = cursor.Company,
                VoucherAlterId = cursor.VoucherAlterId,
                MasterAlterId = cursor.MasterAlterId,
                RecentKeys = cursor.RecentKeys.ToArray(),
            };
            // Writing a temp file and then moving it over the cursor replaces the file in one step
            // instead of rewriting it in place.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(dto));
            File.Move(tmp, _path, overwrite: true);
        }
        catch { /* cursor persistence must never fail the sync */ }
    }

    private static string Sanitize(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name;
    }

    private sealed class Dto
    {
        public string? Company { get; set; }
        public long VoucherAlterId { get; set; }
        public long MasterAlterId { get; set; }
        public string[]? RecentKeys { get; set; }
    }
}
