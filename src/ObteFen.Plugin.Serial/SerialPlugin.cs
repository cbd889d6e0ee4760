using System.IO.Ports;
using ObteFen.Plugin.SDK;
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugin.Serial;

/// <summary>
/// Serial device plugin — reads lines from a serial port (e.g. a barcode scanner or
/// a weighing scale) and publishes them on the event bus; can write back to the port.
///
/// Config keys:
///   PortName  — e.g. "COM1" (Windows) or "/dev/ttyUSB0" (Linux).  Required.
///   BaudRate  — default 9600.
///   NewLine   — line terminator, default "\r".
///
/// If PortName is missing or the port cannot be opened, the plugin idles (logs a
/// warning) instead of throwing — it never brings the host down.
/// </summary>
public sealed class SerialPlugin : IPlugin, IAsyncDisposable
{
    private IPluginContext? _context;
    private SerialPort? _port;
    private IDisposable? _writeSub;

    public string Id => "serial";

    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;

        var portName = context.Configuration.GetValueOrDefault("PortName");
        if (string.IsNullOrWhiteSpace(portName))
        {
            context.Logger.LogWarning("Serial plugin: no PortName configured; idling (no device bound).");
            return Task.CompletedTask;
        }

        // A missing or non-numeric BaudRate falls back to 9600; a parsed value is used as is.
        var baud = int.TryParse(context.Configuration.GetValueOrDefault("BaudRate"), out var b)
            ? b
            : 9600;

        // An empty NewLine would never end a line, so only a non-empty value replaces "\r".
        var newLine = context.Configuration.GetValueOrDefault("NewLine") is { Length: > 0 } nl
            ? nl
            : "\r";

        try
        {
            _port = new SerialPort(portName, baud)
            {
                NewLine = newLine,
                ReadTimeout = 500,
            };
            _port.DataReceived += OnData;
            _port.Open();

            // Subscribe only after Open succeeds, so writes are never routed to a port that failed
            // to open.
            _writeSub = context.Bus.Subscribe("serial-write", OnWriteAsync);
            context.Logger.LogInformation("Serial plugin open on {Port} @ {Baud} baud.", portName, baud);
        }
        catch (Exception ex)
        {
            context.Logger.LogWarning(ex, "Serial plugin: could not open {Port}; idling.", portName);
            // Dispose the half-built port so a failed Open does not leave the handle or the
            // DataReceived hookup behind; StopAsync and DisposeAsync then see null.
            _port?.Dispose();
            _port = null;
        }

        return Task.CompletedTask;
    }

    private void OnData(object sender, SerialDataReceivedEventArgs e)
    {
        if (_port is null || _context is null) return;
        try
        {
            // ReadLine blocks up to ReadTimeout (500 ms) waiting for NewLine; DataReceived can
            // fire mid-line, so a timeout here is expected. Trim also drops a stray '\n' left by
            // CRLF devices when NewLine is "\r".
            // One DataReceived can carry several lines, so lines are read while bytes remain.
            while (_port.BytesToRead > 0)
            {
                var line = _port.ReadLine().Trim();
                if (line.Length == 0) continue;

                _context.Logger.LogInformation("Serial data: {Line}", line);

                // Not awaited: this handler runs on a SerialPort thread and must return quickly,
                // so publish failures are not observed here.
                _context.Bus.PublishAsync(new DeviceEvent
                {
                    Source = Id,
                    Type = "serial-data",
                    TimestampUtc = DateTimeOffset.UtcNow,
                    Data = new Dictionary<string, object?> { ["line"] = line },
                });
            }
        }
        catch (TimeoutException)
        {
            // Partial line; wait for the next DataReceived.
        }
        catch (Exception ex)
        {
            _context.Logger.LogError(ex, "Serial plugin: read error.");
        }
    }

    private ValueTask OnWriteAsync(DeviceEvent evt, CancellationToken ct)
    {
        var text = evt.Data.GetValueOrDefault("text")?.ToString();
        // Writes are dropped silently while idle or when "text" is null or empty.
        if (_port is { IsOpen: true } && !string.IsNullOrEmpty(text))
        {
            try { _port.Write(text); }
            catch (Exception ex) { _context?.Logger.LogWarning(ex, "Serial write failed."); }
        }
        return ValueTask.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _writeSub?.Dispose();
        if (_port is not null)
        {
            // Detach before Close so no further reads run against a closing port.
            _port.DataReceived -= OnData;
            if (_port.IsOpen) _port.Close();
        }
        _context?.Logger.LogInformation("Serial plugin stopped.");
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _port?.Dispose();
        return ValueTask.CompletedTask;
    }
}
