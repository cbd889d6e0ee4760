using ObteFen.Plugin.SDK;
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugin.Camera;

/// <summary>
/// Camera adapter. Captures a snapshot from a configured URL and publishes the
/// saved file path as an "image-captured" event. Optionally listens for "scan"
/// events from the Barcode plugin and captures one — a natural chain:
/// barcode → taken → capture a picture of the piece.
///
/// With no SnapshotUrl configured it runs in a no-op mode and just logs, so the
/// plugin works as a standalone .NET extension example with no camera attached.
/// </summary>
public sealed class CameraPlugin : IPlugin
{
    /// <summary>
    /// One client shared by every capture; a snapshot that takes longer than 10 seconds surfaces as
    /// TaskCanceledException and is logged as a failed capture.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly List<IDisposable> _subs = new();
    private IPluginContext? _context;
    private string? _url;
    private string _dir = "captures";

    public string Id => "camera";

    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;

        IReadOnlyDictionary<string, string> cfg = context.Configuration;
        _url = cfg.GetValueOrDefault("SnapshotUrl");
        // An empty SaveDirectory falls back to "captures", a path relative to the process working
        // directory.
        _dir = cfg.GetValueOrDefault("SaveDirectory") is { Length: > 0 } d ? d : "captures";
        // Anything other than "true", ignoring case, leaves scan chaining off.
        bool onScan = string.Equals(cfg.GetValueOrDefault("CaptureOnScan"), "true", StringComparison.OrdinalIgnoreCase);

        _subs.Add(context.Bus.Subscribe("capture", (DeviceEvent evt, CancellationToken c) => CaptureAsync(evt.Source, c)));

        if (onScan)
        {
            // Chain off the Barcode plugin: any scan triggers a snapshot.
            _subs.Add(context.Bus.Subscribe("scan", (DeviceEvent evt, CancellationToken c) => CaptureAsync(evt.Source, c)));
        }

        context.Logger.LogInformation("Camera plugin ready. Source: {Url}. CaptureOnScan={OnScan}.",
            _url ?? "(none — captures will be logged)", onScan);
        return Task.CompletedTask;
    }

    private async ValueTask CaptureAsync(string trigger, CancellationToken ct)
    {
        // Relies on StartAsync having run first, since handlers are only subscribed there.
        ILogger log = _context!.Logger;

        // With no source configured, nothing is fetched, saved or published; only a log line is
        // written.
        if (string.IsNullOrWhiteSpace(_url))
        {
            log.LogInformation("Camera (no source) would capture a snapshot (triggered by {Trigger}).", trigger);
            return;
        }

        // Only HTTP failures and cancellations or timeouts are caught; file system errors from
        // creating the folder or writing the file propagate to the bus handler.
        try
        {
            byte[] bytes = await Http.GetByteArrayAsync(_url, ct);

            Directory.CreateDirectory(_dir);
            // Timestamped to the millisecond in UTC, e.g. capture-20240101-093005-123.jpg; two
            // captures within the same millisecond resolve to the same path.
            string path = Path.Combine(_dir, $"capture-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}.jpg");
            await File.WriteAllBytesAsync(path, bytes, ct);
            log.LogInformation("Camera captured {Bytes} bytes -> {Path}", bytes.Length, path);

            await _context.Bus.PublishAsync(new DeviceEvent
            {
                Source = Id,
                Type = "image-captured",
                TimestampUtc = DateTimeOffset.UtcNow,
                Data = new Dictionary<string, object?> { ["path"] = path, ["bytes"] = bytes.Length, ["trigger"] = trigger }
            }, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            log.LogWarning(ex, "Camera snapshot from {Url} failed.", _url);
        }
    }

    public Task StopAsync(CancellationToken ct)
    {
        // Subscriptions are cleared so a later StartAsync does not dispose them twice.
        foreach (IDisposable sub in _subs) sub.Dispose();
        _subs.Clear();
        _context?.Logger.LogInformation("Camera plugin stopped.");
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
