/*
 * Appends lines to one text file, and every writer (async device lines, timestamped event markers
 * and synchronous error records) takes the same one-slot semaphore, so lines from concurrent
 * callers never interleave.
 */
using ObteFen.Plugin.SDK;

namespace ObteFen.Example;

/// <summary>Appends a plugin's raw log to <c>&lt;data dir&gt;/&lt;entry Id&gt;/raw.log</c>.</summary>
public sealed class FileRawLog : IRawLog
{
    private readonly SemaphoreSlim _lock = new(1, 1);

    public FileRawLog(string path)
    {
        Path = path;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
    }

    public string Path { get; }

    public async Task WriteLineAsync(string line, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try { await File.AppendAllTextAsync(Path, line + Environment.NewLine, ct); }
        finally { _lock.Release(); }
    }

    public Task SystemEventAsync(string message, CancellationToken ct) =>
        WriteLineAsync($"# EVENT {DateTimeOffset.UtcNow:O} {message}", ct);

    public void LogException(Exception ex, string message)
    {
        // Blocks synchronously on the same semaphore that WriteLineAsync awaits, so an error
        // record waits behind a pending async write instead of mixing with it.
        _lock.Wait();
        try { File.AppendAllText(Path, $"# ERROR {DateTimeOffset.UtcNow:O} {message} {ex.GetType().Name}: {ex.Message}{Environment.NewLine}"); }
        finally { _lock.Release(); }
    }
}
