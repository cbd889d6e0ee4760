/*
 * Drives the Barcode and Serial plugins through a socat pty pair. The plugin opens one end by its
 * link name; the test writes to and reads from the other end. Carriage-return-terminated input
 * must become one event per line, and a serial-write bus command must reach the device end.
 */
using System.Text;

namespace ObteFen.Plugins.Tests;

// Run under README's test command: the ttyshim stand-in gives the pty the modem lines that
// BarcodePlugin's DtrEnable needs.
public class SerialPortTests
{
    [Fact]
    public async Task Barcodes_scanned_on_the_port_arrive_as_one_scan_event_each()
    {
        using var pty = new PtyPair();
        await using var h = await Harness.StartAsync("barcode", "Barcode", "BarcodePlugin", new() { ["PortName"] = pty.PortName });
        // A failed open is logged as a warning rather than thrown, so the test checks for its
        // absence.
        Assert.False(h.Logs.Has(Microsoft.Extensions.Logging.LogLevel.Warning, "could not open"));

        // Two codes in one write reach the plugin in one DataReceived.
        await File.WriteAllTextAsync(pty.DeviceEnd, "ABC123\rDEF456\r");

        // Each carriage return ends one code, so the single write must yield exactly two scan
        // events.
        await Harness.Until(() => h.Of("scan").Count == 2);
        Assert.Equal(["ABC123", "DEF456"], h.Of("scan").Select(e => e.Data["barcode"]));
        Assert.Equal("barcode", h.Of("scan")[0].Source);
    }

    [Fact]
    public async Task Serial_line_arrives_as_serial_data_and_serial_write_reaches_the_device()
    {
        using var pty = new PtyPair();
        await using var h = await Harness.StartAsync("serial", "Serial", "SerialPlugin", new() { ["PortName"] = pty.PortName });
        // Opened with buffer size 1 and synchronous I/O, for reading and writing at the device
        // end.
        await using var device = new FileStream(pty.DeviceEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, useAsync: false);

        // Two CR-terminated readings written as raw bytes and flushed, so both reach the pty at
        // once.
        device.Write("W: 12.50 kg\rW: 12.75 kg\r"u8);
        device.Flush();
        await Harness.Until(() => h.Of("serial-data").Count == 2);
        Assert.Equal(["W: 12.50 kg", "W: 12.75 kg"], h.Of("serial-data").Select(e => e.Data["line"]));

        await h.Bus.PublishAsync(new() { Source = "host", Type = "serial-write", Data = new Dictionary<string, object> { ["text"] = "TARE\r" } });
        var buf = new byte[5];
        // ReadExactly blocks until all 5 bytes come back, so it runs on the thread pool and is
        // bounded to 10 seconds.
        await Task.Run(() => device.ReadExactly(buf)).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("TARE\r", Encoding.ASCII.GetString(buf));
    }
}
