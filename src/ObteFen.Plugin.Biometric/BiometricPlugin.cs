using System.Net.Sockets;
using ObteFen.Plugin.SDK;
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugin.Biometric;

/// <summary>
/// Biometric plugin. <b>Read-only.</b> Connects to a ZKTeco terminal's TCP transport
/// (port 4370 by default) and writes every line it receives to the raw log. On a disconnect
/// or an error it waits five seconds and reconnects.
/// </summary>
public sealed class BiometricPlugin : IPlugin, IAsyncDisposable
{
    public string Id => "biometric";

    private IPluginContext? _context;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;
        var host = context.Configuration.GetValueOrDefault("Host");
        if (string.IsNullOrWhiteSpace(host))
        {
            context.Logger.LogWarning("Biometric plugin: no Host configured; idling (no device bound).");
            return Task.CompletedTask;
        }
        // A missing or non-numeric Port falls back to 4370. A parsed value is used as is, with no
        // range check.
        var port = int.TryParse(context.Configuration.GetValueOrDefault("Port"), out var p) ? p : 4370;

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Not awaited: StartAsync returns right away and the loop runs in the background.
        // StopAsync awaits the stored task, and an exception thrown inside the loop surfaces only
        // there.
        _loop = ReadLoopAsync(host, port, _cts.Token);
        context.Logger.LogInformation("Biometric plugin connecting to {Host}:{Port}.", host, port);
        return Task.CompletedTask;
    }

    private async Task ReadLoopAsync(string host, int port, CancellationToken ct)
    {
        var logger = _context!.Logger;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port, ct);
                await using var stream = client.GetStream();
                using var reader = new StreamReader(stream);

                // Written at the start of every session, so the raw log gets the header and a
                // session marker again after each reconnect, not just once.
                if (_context!.SerialHeader is { Length: > 0 } header)
                    await _context.RawLog.WriteLineAsync(header, ct);
                await _context.RawLog.WriteLineAsync($"# SESSION {DateTimeOffset.UtcNow:O}", ct);

                while (!ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct);
                    // A null line means end of stream. Breaking here lets the clean-disconnect
                    // event below be written instead of falling into the error path.
                    if (line is null) break; // device closed the connection

                    await _context.RawLog.WriteLineAsync(line, ct);
                }

                // Clean disconnect (device closed / idle-closed) — distinct from an error.
                await _context.RawLog.SystemEventAsync(
                    "Session closed by device (no error) — will reconnect.", ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Hardware/network exception. Logged to the plugin log and the raw log,
                // then retried after the backoff below.
                logger.LogError(ex, "ZK session error; will reconnect.");
                _context!.RawLog.LogException(ex, "ZK session error — will reconnect.");
            }

            // Both clean closes and errors reach this delay, so every reconnect waits five
            // seconds, and cancellation during the wait ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Cancelling the linked source stops the connect, the read and the delay. The caller's
        // token also cancels them, through the link.
        if (_cts is not null) await _cts.CancelAsync();
        if (_loop is not null)
        {
            try { await _loop; }
            catch (OperationCanceledException) { }
        }
        _context?.Logger.LogInformation("Biometric plugin stopped.");
    }

    public ValueTask DisposeAsync()
    {
        // Null when no Host was configured, since the loop never started.
        _cts?.Dispose();
        return ValueTask.CompletedTask;
    }
}
