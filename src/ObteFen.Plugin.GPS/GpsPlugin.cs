using System.Globalization;
using System.Net.Sockets;
using ObteFen.Plugin.SDK;
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugin.GPS;

/// <summary>
/// GPS plugin: reads NMEA sentences from a network GPS receiver over TCP
/// and publishes position fixes on the device event bus. Fixes parsed from
/// $GPGGA / $GPRMC sentences.
///
/// Configuration:
///   Host     — NMEA receiver host (required)
///   Port     — NMEA receiver TCP port (default 10110)
/// </summary>
public sealed class GpsPlugin : IPlugin, IAsyncDisposable
{
    private IPluginContext? _context;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public string Id => "gps";

    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;
        var host = context.Configuration.GetValueOrDefault("Host");
        if (string.IsNullOrWhiteSpace(host))
        {
            context.Logger.LogWarning("GPS plugin: no Host configured; idling (no receiver bound).");
            return Task.CompletedTask;
        }
        // A missing or non-numeric Port falls back to 10110.
        var port = int.TryParse(
            context.Configuration.GetValueOrDefault("Port"), out var p) ? p : 10110;

        // Linking to the start token lets either host shutdown or StopAsync end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Not awaited, so StartAsync returns at once; the loop task is kept for StopAsync to
        // await.
        _loop = ReadLoopAsync(host, port, _cts.Token);
        context.Logger.LogInformation("GPS plugin connecting to {Host}:{Port}.", host, port);
        return Task.CompletedTask;
    }

    private async Task ReadLoopAsync(string host, int port, CancellationToken ct)
    {
        var log = _context!.Logger;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port, ct);
                log.LogInformation("GPS receiver connected: {Host}:{Port}.", host, port);
                await using var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                while (!ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct);
                    // A null line is end of stream; leaving the inner loop falls through to the 5
                    // s delay and a fresh connection.
                    if (line == null) break; // receiver closed the connection
                    if (TryParse(line.Trim(), out var lat, out var lon))
                    {
                        log.LogInformation("GPS position: {Lat:F6}, {Lon:F6}", lat, lon);
                        await _context.Bus.PublishAsync(new DeviceEvent
                        {
                            Source = Id,
                            Type = "position",
                            TimestampUtc = DateTimeOffset.UtcNow,
                            Data = new Dictionary<string, object?> { ["lat"] = lat, ["lon"] = lon },
                        }, ct);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                log.LogWarning("GPS receiver {Host}:{Port} unreachable; retrying in 5s.", host, port);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "GPS receiver {Host}:{Port} read failed; retrying in 5s.", host, port);
            }
            // The delay also follows a clean disconnect, not just an error, so a receiver that
            // accepts and drops at once is retried at most every 5 s.
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Parses a position out of a $..GGA or $..RMC sentence (the $GP/$GN/$GL
    /// talker prefix is ignored). False for any other sentence or a sentence
    /// with no fix.
    /// </summary>
    private static bool TryParse(string sentence, out double lat, out double lon)
    {
        lat = lon = 0;
        var f = sentence.Split(',');
        var type = f[0];
        try
        {
            // An empty latitude field means the receiver has no fix yet, so the sentence is
            // skipped instead of publishing 0,0.
            if (type.EndsWith("GGA") && f.Length > 5 && f[2].Length > 0)
            {
                // $..GGA,time,lat,N,lon,E,quality,...
                lat = Degrees(f[2], f[3], 2);
                lon = Degrees(f[4], f[5], 3);
                return true;
            }
            // Only an RMC with status "A" (valid) holds a fix; "V" may still carry a stale
            // position.
            if (type.EndsWith("RMC") && f.Length > 6 && f[2] == "A" && f[3].Length > 0)
            {
                // $..RMC,time,status,lat,N,lon,E,...
                lat = Degrees(f[3], f[4], 2);
                lon = Degrees(f[5], f[6], 3);
                return true;
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    /// <summary>
    /// NMEA coordinate (ddmm.mmmm / dddmm.mmmm) + hemisphere to signed
    /// decimal degrees.
    /// </summary>
    private static double Degrees(string value, string hemisphere, int degDigits)
    {
        // Degrees are the first degDigits characters and minutes the rest, e.g. "4807.038" with 2
        // digits gives 48 + 7.038/60 = 48.1173. A value shorter than degDigits throws, and
        // TryParse catches that.
        var degrees = double.Parse(value[..degDigits], CultureInfo.InvariantCulture);
        var minutes = double.Parse(value[degDigits..], CultureInfo.InvariantCulture);
        var result = degrees + minutes / 60.0;
        return hemisphere is "S" or "W" ? -result : result;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (_cts is not null) await _cts.CancelAsync();
        if (_loop is not null)
        {
            // The loop usually exits by break rather than by throwing; this catch covers a
            // cancellation that escapes anyway.
            try { await _loop; } catch (OperationCanceledException) { }
        }
        if (_context is not null) _context.Logger.LogInformation("GPS plugin stopped.");
    }

    public ValueTask DisposeAsync()
    {
        _cts?.Dispose();
        return ValueTask.CompletedTask;
    }
}
