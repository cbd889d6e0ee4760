using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Microsoft.Extensions.Logging;
using ObteFen.Plugin.SDK;
namespace ObteFen.Plugin.Bluetooth;
/// <summary>
/// classic-Bluetooth (RFCOMM) plugin that turns BT serial peripherals into ObteFen events.
/// Two modes:
/// 1. **Discovery** (no Address configured): performs an inquiry scan for nearby classic-Bluetooth devices, logs them and idles.
/// 2. **Connection** (Address configured): connects to the RFCOMM/serial-port service of the configured device,
///    reads newline-terminated lines, and publishes each as a bt-data event. Reconnects on loss.
///
/// Address format: "aa:bb:cc:dd:ee:ff" (classic-Bluetooth MAC in colon-separated hex).
/// Configure per instance in plugins.json:
/// { "Id": "bluetooth", "Assembly": ".../ObteFen.Plugin.Bluetooth.dll", "Type": "ObteFen.Plugin.Bluetooth.BluetoothPlugin", "Configuration": { "Address": "aa:bb:cc:dd:ee:ff" } }
/// </summary>
public sealed class BluetoothPlugin : IPlugin, IAsyncDisposable
{
    public string Id => "bluetooth";
    private IPluginContext _context = null!;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;
        // Colons are stripped before parsing, so "aa:bb:cc:dd:ee:ff" reaches TryParse as twelve
        // bare hex digits; a missing key or blank value becomes empty and selects discovery mode.
        var raw = (context.Configuration.GetValueOrDefault("Address") ?? "").Replace(":", "").Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            context.Logger.LogWarning("Bluetooth plugin: no Address configured; idling.");
            // Perform a discovery scan for diagnostics; failures (e.g. no adapter) are swallowed.
            _ = DiscoverAsync(context);
            return Task.CompletedTask;
        }
        if (!BluetoothAddress.TryParse(raw, out var address))
        {
            context.Logger.LogWarning("Bluetooth plugin: invalid Address '{Addr}'; idling.", raw);
            return Task.CompletedTask;
        }
        // Linked to the host token so either host shutdown or StopAsync ends the read loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The loop runs on the thread pool, since its first connect blocks, and StartAsync reports
        // success before any connection exists; connection failures show up only in the log.
        _loop = Task.Run(() => ReadLoopAsync(address, _cts.Token));
        context.Logger.LogInformation("Bluetooth plugin connecting to {Addr}.", address);
        return Task.CompletedTask;
    }
    /// <summary>Best-effort inquiry scan to log nearby classic-Bluetooth devices. Never throws.</summary>
    private static Task DiscoverAsync(IPluginContext context)
    {
        return Task.Run(() =>
        {
            try
            {
                using var client = new BluetoothClient();
                foreach (var device in client.DiscoverDevices())
                    context.Logger.LogInformation("  BT device: {Addr} — {Name}",
                        device.DeviceAddress, device.DeviceName);
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning(ex, "Bluetooth discovery failed (adapter present?).");
            }
        });
    }
    private async Task ReadLoopAsync(BluetoothAddress address, CancellationToken ct)
    {
        var log = _context.Logger;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = new BluetoothClient();
                // Connect is synchronous, so this blocks the loop task until the link is up or the
                // attempt throws; a throw lands in the retry path below, not at the caller.
                client.Connect(address, BluetoothService.SerialPort);  // blocks until link
                log.LogInformation("Bluetooth connected: {Addr}.", address);
                await using var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                while (!ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct);
                    // A null line means the peer closed the stream; breaking disposes the client
                    // and falls through to the 5 s delay before reconnecting.
                    if (line is null) break;  // peer closed
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    log.LogInformation("Bluetooth data: {Line}", line);
                    await _context.Bus.PublishAsync(new DeviceEvent
                    {
                        Source = Id,
                        Type = "bt-data",
                        TimestampUtc = DateTimeOffset.UtcNow,
                        Data = new Dictionary<string, object> { ["line"] = line }
                    }, ct);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any non-cancellation failure, from connect, read or publish, is logged and
                // retried, so the loop only ends on cancellation.
                log.LogWarning("Bluetooth {Addr} error ({Msg}); retrying in 5s.", address, ex.Message);
            }
            // The delay also follows a clean peer close, so reconnects happen at most once every 5
            // s.
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
        }
    }
    public async Task StopAsync(CancellationToken ct)
    {
        if (_cts != null) await _cts.CancelAsync();
        // The loop exits by break on cancellation rather than throwing; the catch only covers a
        // cancellation that escapes it.
        if (_loop != null) { try { await _loop; } catch (OperationCanceledException) { } }
        _context?.Logger.LogInformation("Bluetooth plugin stopped.");
    }
    public ValueTask DisposeAsync()
    {
        _cts?.Dispose();
        return ValueTask.CompletedTask;
    }
}
