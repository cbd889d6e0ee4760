using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using ObteFen.Plugin.SDK;
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugin.Barcode;

/// <summary>
/// Barcode plugin — the simplest case: a USB barcode scanner that emulates a COM port and
/// sends each scanned code as a newline-terminated string.
/// </summary>
/// <remarks>
/// Configuration: <c>PortName</c> (e.g. <c>COM3</c> or <c>/dev/ttyACM0</c>) and <c>BaudRate</c> (default 9600).
/// If <c>PortName</c> is blank or the port can't be opened, the plugin idles gracefully.
/// </remarks>
public sealed class BarcodePlugin : IPlugin, IAsyncDisposable
{
    /// <summary>
    /// Used as Source on every published scan event.
    /// </summary>
    public string Id => "barcode";

    private IPluginContext? _context;
    private SerialPort? _port;

    /// <inheritdoc />
    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;
        var logger = context.Logger;

        var portName = context.Configuration.GetValueOrDefault("PortName");
        if (string.IsNullOrWhiteSpace(portName))
        {
            logger.LogWarning("Barcode plugin: no PortName configured; idling (no device bound).");
            return Task.CompletedTask;
        }

        // A missing or non-numeric BaudRate falls back to 9600; any parsed integer is passed on
        // unchecked.
        var baud = int.TryParse(context.Configuration.GetValueOrDefault("BaudRate"), out var b) ? b : 9600;
        try
        {
            _port = new SerialPort(portName, baud)
            {
                // Lines are terminated by CR; any surrounding whitespace is trimmed.
                NewLine = "\r",
                ReadTimeout = 500,
                DtrEnable = true,
            };
            _port.DataReceived += OnDataReceived;
            _port.Open();
            logger.LogInformation("Barcode plugin listening on {Port} @ {Baud} baud.", portName, baud);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Barcode plugin: could not open {Port}; idling.", portName);
            // Open may throw after the handler is attached, so the port is disposed and nulled;
            // with _port null, OnDataReceived and StopAsync do nothing.
            _port?.Dispose();
            _port = null;
        }

        return Task.CompletedTask;
    }

    private void OnDataReceived(object? sender, SerialDataReceivedEventArgs e)
    {
        // Handles events that arrive before StartAsync finishes or after the port was cleared.
        if (_port is null || _context is null) return;
        try
        {
            // ReadLine blocks until a CR arrives or ReadTimeout (500 ms) expires, so a partial
            // code waits for a later DataReceived call instead of being split into two scans.
            // One DataReceived can carry several codes, so codes are read while bytes remain.
            while (_port.BytesToRead > 0)
            {
                var code = _port.ReadLine().Trim();
                if (code.Length == 0) continue; // ignore stray newlines

                var evt = new DeviceEvent
                {
                    Source = Id,
                    Type = "scan",
                    TimestampUtc = DateTimeOffset.UtcNow,
                    Data = new Dictionary<string, object?> { ["barcode"] = code },
                };

                _context.Logger.LogInformation("Barcode scan: {Barcode}", code);
                // The publish task is discarded so this serial event thread does not wait on the
                // bus; any failure it reports is not observed here.
                _ = _context.Bus.PublishAsync(evt);
            }
        }
        catch (TimeoutException) { /* no full line yet */ }
        catch (Exception ex)
        {
            _context.Logger.LogError(ex, "Barcode plugin: error reading from port.");
        }
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken ct)
    {
        if (_port is not null)
        {
            // The handler is detached before Close so no event handler reads from a closing port.
            _port.DataReceived -= OnDataReceived;
            if (_port.IsOpen) _port.Close();
        }
        _context?.Logger.LogInformation("Barcode plugin stopped.");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        _port?.Dispose();
        return ValueTask.CompletedTask;
    }
}
