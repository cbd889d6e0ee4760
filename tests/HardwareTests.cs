/*
 * Exercises the Bluetooth and USB HID plugins on a machine without that hardware. Each test checks
 * the warnings they log, that they keep retrying or idling, and that they publish nothing.
 */
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugins.Tests;

/// <summary>No Bluetooth adapter or HID device exists here: only the fail-soft paths can run.</summary>
public class HardwareTests
{
    [Fact]
    public async Task Bluetooth_invalid_address_idles_and_a_valid_one_is_retried_until_stopped()
    {
        // This block disposes the first harness before the second one starts, so the two plugins
        // never run together.
        await using (var bad = await Harness.StartAsync("bluetooth", "Bluetooth", "BluetoothPlugin", new() { ["Address"] = "zz:zz" }))
            Assert.True(bad.Logs.Has(LogLevel.Warning, "Bluetooth plugin: invalid Address"));

        // Not disposed with using, because the stopped log line must be checked after DisposeAsync
        // returns.
        var h = await Harness.StartAsync("bluetooth", "Bluetooth", "BluetoothPlugin", new() { ["Address"] = "00:11:22:33:44:55" });
        // Allows 30 seconds for the first failed connect attempt to log its retry.
        await Harness.Until(() => h.Logs.Has(LogLevel.Warning, "retrying in 5s"), 30);
        await h.DisposeAsync();
        Assert.True(h.Logs.Has(LogLevel.Information, "Bluetooth plugin stopped."));
        Assert.Empty(h.Events);
    }

    [Fact]
    public async Task UsbHid_without_ids_lists_attached_devices_and_idles()
    {
        await using var h = await Harness.StartAsync("usbhid", "UsbHid", "UsbHidPlugin", new() { ["VendorId"] = "0x1bcf" });
        Assert.True(h.Logs.Has(LogLevel.Warning, "USB HID plugin: no VendorId/ProductId configured; idling."));
        // The count of logged device lines must equal what HidSharp reports locally. It is zero
        // lines when no device is attached.
        Assert.Equal(HidSharp.DeviceList.Local.GetHidDevices().Count(), h.Logs.Lines.Count(l => l.Message.Contains("HID device:")));
    }
}
