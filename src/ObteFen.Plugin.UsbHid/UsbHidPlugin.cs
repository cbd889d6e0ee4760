using System.Globalization;
using ObteFen.Plugin.SDK;
using HidSharp;
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugin.UsbHid;

/// <summary>
/// Connects to a USB HID device whose Vendor ID / Product ID come from the plugin
/// configuration (<c>Configuration["VendorId"]</c> / <c>["ProductId"]</c>)
/// and streams its input reports onto the bus as <c>"hid-report"</c> events.
/// </summary>
public sealed class UsbHidPlugin : IPlugin
{
    private IPluginContext? _context;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>Stable plugin id.</summary>
    public string Id => "usbhid";

    /// <summary>Reads the VID/PID configuration and starts the read loop (or idles if absent).</summary>
    /// <param name="context">Shared context.</param>
    /// <param name="ct">Cancellation token.</param>
    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;

        int? vid = ParseId(context.Configuration.GetValueOrDefault("VendorId"));
        int? pid = ParseId(context.Configuration.GetValueOrDefault("ProductId"));
        // Both IDs are required; with either missing or unparsable, only the attached devices are
        // listed and no loop starts.
        if (vid is null || pid is null)
        {
            context.Logger.LogWarning("USB HID plugin: no VendorId/ProductId configured; idling.");
            foreach (var d in DeviceList.Local.GetHidDevices())
            {
                context.Logger.LogInformation("  HID device: VID=0x{Vid:X4} PID=0x{Pid:X4} — {Name}",
                    d.VendorID, d.ProductID, DisplayName(d));
            }
            return Task.CompletedTask;
        }

        // Linked so that either the host token or StopAsync's CancelAsync stops the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Not awaited, and on the thread pool because its reads block: StartAsync returns at once
        // and the loop runs on, so StopAsync must await _loop to observe its end.
        _loop = Task.Run(() => ReadLoopAsync(vid.Value, pid.Value, _cts.Token));
        context.Logger.LogInformation("USB HID plugin watching VID=0x{Vid:X4} PID=0x{Pid:X4}.", vid, pid);
        return Task.CompletedTask;
    }

    private async Task ReadLoopAsync(int vid, int pid, CancellationToken ct)
    {
        var log = _context!.Logger;
        while (!ct.IsCancellationRequested)
        {
            var device = DeviceList.Local.GetHidDevices(vid, pid).FirstOrDefault();
            if (device is null || !device.TryOpen(out var stream))
            {
                // Retry every 5 seconds until the device appears or opens; cancellation during the
                // wait ends the loop instead of faulting it.
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            log.LogInformation("USB HID device opened: {Name}.", DisplayName(device));
            using (stream)
            {
                stream.ReadTimeout = 500;
                // Sized from the device's largest input report, so one Read never truncates a
                // report.
                var buffer = new byte[device.GetMaxInputReportLength()];
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // Read blocks for at most ReadTimeout (500 ms) and then throws
                        // TimeoutException, so the cancellation token is checked at least twice a
                        // second even though the read itself takes no token.
                        int read = stream.Read(buffer, 0, buffer.Length);
                        if (read <= 0) continue;
                        // Only the first read bytes are encoded; the buffer is reused and may hold
                        // older data past that.
                        var hex = Convert.ToHexString(buffer, 0, read);
                        log.LogInformation("HID report: {Hex}", hex);
                        await _context.Bus.PublishAsync(new DeviceEvent
                        {
                            Source = Id,
                            Type = "hid-report",
                            TimestampUtc = DateTimeOffset.UtcNow,
                            Data = new Dictionary<string, object>
                            {
                                ["data"] = hex,
                                ["length"] = read,
                            },
                        }, ct);
                    }
                    catch (TimeoutException) { /* no report within the read timeout */ }
                    catch (Exception ex)
                    {
                        log.LogWarning(ex, "USB HID read failed; reopening the device.");
                        break; // disconnected — outer loop reopens
                    }
                }
            }
        }
    }

    // Accepts "0x1bcf" (hex) or "6607" (decimal).
    private static int? ParseId(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(s[2..], NumberStyles.HexNumber, null, out var hex) ? hex : null;
        return int.TryParse(s, out var dec) ? dec : null;
    }

    private static string DisplayName(HidDevice d)
    {
        // Reading the friendly name can throw on some platforms, so fall back to the device path.
        try { return d.GetFriendlyName() ?? d.DevicePath; } catch { return d.DevicePath; }
    }

    /// <summary>Cancels the read loop and waits for it to stop.</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        if (_cts is not null) await _cts.CancelAsync();
        if (_loop is not null)
        {
            try { await _loop; } catch (OperationCanceledException) { }
        }
        _context?.Logger.LogInformation("USB HID plugin stopped.");
    }

    /// <summary>Disposes the cancellation source.</summary>
    public ValueTask DisposeAsync()
    {
        _cts?.Dispose();
        return ValueTask.CompletedTask;
    }
}
