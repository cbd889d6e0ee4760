/*
 * Keeps a TCP connection open to an RFID reader, turns each text line it sends into a tag-read
 * event on the plugin bus, and reconnects after any failure. StartAsync reads the configuration
 * and, only when a host is set, launches ReadLoopAsync as a background task without awaiting it.
 * The loop and StopAsync share a linked cancellation source: cancelling it ends the connect, read,
 * publish or retry wait, and StopAsync then awaits the loop. DisposeAsync releases that source, so
 * it belongs after StopAsync.
 */
namespace ObteFen.Plugin.RFID;

using System.IO;
using System.Net.Sockets;
using ObteFen.Plugin.SDK;
using Microsoft.Extensions.Logging;

/// <summary>
/// RFID mass-reader plugin. Connects to a reader over plain TCP (client mode),
/// reads its newline-terminated tag stream and publishes a
/// <c>tag-read</c> <see cref="DeviceEvent"/> on the message bus per read.
///
/// Reader config: Host (required — no Host = idle, no reader bound),
/// Port (default 5084), Antenna (default antenna label),
/// ReaderId (default = this plugin's id).
/// Wire format: one line per tag, comma-separated <c>epc[,rssi][,antenna]</c>,
/// e.g. <c>E20034120156020A,-52,1</c>.
/// </summary>
public sealed class RfidPlugin : IPlugin
{
    /// <summary>
    /// Set on start and used by the loop for its logger and bus; the loop only starts after it is
    /// assigned.
    /// </summary>
    private IPluginContext? _context;
    /// <summary>
    /// Both stay null when no host is configured, so StopAsync and DisposeAsync skip them.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public string Id => "rfid";

    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;
        var host = context.Configuration.GetValueOrDefault("Host");
        if (string.IsNullOrWhiteSpace(host))
        {
            context.Logger.LogWarning("RFID plugin: no Host configured; idling (no reader bound).");
            return Task.CompletedTask;
        }

        // A missing or non-numeric Port falls back to 5084.
        var port = int.TryParse(context.Configuration.GetValueOrDefault("Port"), out var p) ? p : 5084;
        var antenna = context.Configuration.GetValueOrDefault("Antenna"); // optional
        var readerId = context.Configuration.GetValueOrDefault("ReaderId");
        if (string.IsNullOrWhiteSpace(readerId)) readerId = Id;

        // Linked to the caller's token, so either that token or StopAsync ends the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Not awaited: StartAsync returns at once while the loop runs, and the task is kept for
        // StopAsync to await.
        _loop = ReadLoopAsync(host, port, antenna, readerId, _cts.Token);
        context.Logger.LogInformation("RFID plugin connecting to {Host}:{Port} (reader {ReaderId}).", host, port, readerId);
        return Task.CompletedTask;
    }

    private async Task ReadLoopAsync(string host, int port, string? antenna, string readerId, CancellationToken ct)
    {
        var log = _context!.Logger;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port, ct);
                log.LogInformation("RFID reader connected: {Host}:{Port}.", host, port);
                await using var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                while (!ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct);
                    if (line is null) break; // reader closed — reconnect
                    // Example: "E20034120156020A,-52,1" gives epc E20034120156020A, rssi -52 and
                    // antenna "1"; a non-integer rssi is dropped but a third field still sets the
                    // antenna.
                    var f = line.Split(',', StringSplitOptions.TrimEntries);
                    var epc = f[0];
                    // Blank lines, or lines starting with a comma, give an empty EPC and publish
                    // nothing.
                    if (epc.Length == 0) continue;
                    var data = new Dictionary<string, object> { ["epc"] = epc, ["readerId"] = readerId };
                    if (f.Length > 1 && int.TryParse(f[1], out var rssi)) data["rssi"] = rssi;
                    // An antenna on the line wins over the configured Antenna, which fills in only
                    // when that field is missing or blank.
                    if (f.Length > 2 && !string.IsNullOrWhiteSpace(f[2])) data["antenna"] = f[2];
                    else if (!string.IsNullOrWhiteSpace(antenna)) data["antenna"] = antenna;
                    log.LogInformation("RFID tag: {Epc} (reader {ReaderId})", epc, readerId);
                    await _context!.Bus.PublishAsync(new DeviceEvent
                    {
                        Source = Id,
                        Type = "tag-read",
                        TimestampUtc = DateTimeOffset.UtcNow,
                        Data = data,
                    }, ct);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                // Connection and I/O failures log without the exception, other errors log it; both
                // fall through to the five-second pause before reconnecting.
                log.LogWarning("RFID reader {Host}:{Port} unreachable; retrying in 5s.", host, port);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "RFID reader {Host}:{Port} read failed; retrying in 5s.", host, port);
            }
            // Cancellation during the pause ends the loop instead of starting another connect.
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (_cts is not null) await _cts.CancelAsync();
        if (_loop is not null)
        {
            // StopAsync returns only after the loop has left its connection and finished.
            try { await _loop; }
            catch (OperationCanceledException) { }
        }
        _context?.Logger.LogInformation("RFID plugin stopped.");
    }

    public ValueTask DisposeAsync()
    {
        // Disposes the linked source; run StopAsync first so the loop no longer uses its token.
        _cts?.Dispose();
        return ValueTask.CompletedTask;
    }
}
