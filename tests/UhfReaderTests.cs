/*
 * Tests the UHF reader plugin against a TCP line server whose lines hold EPC, antenna and RSSI. It
 * checks how tag lines map to tag-read events. It checks that a stop issued while the reader is
 * still opening waits for the open and publishes no reads afterwards. It checks that tag-write
 * commands are answered with ok false and a reason.
 */
using ObteFen.Plugin.SDK;

namespace ObteFen.Plugins.Tests;

public class UhfReaderTests
{
    [Fact]
    public async Task Tag_lines_from_the_reader_arrive_as_tag_read_with_rssi_only_when_negative()
    {
        using var reader = new LineServer("E28011700000020A1B2C3D4E,1,-61", "E28011700000020A1B2C3D4F,2,0");
        // Unlike the other line-reading plugins, Host carries the port as host:port.
        await using var h = await Harness.StartAsync("uhfreader", "UhfReader", "UhfReaderPlugin",
            new() { ["Host"] = $"127.0.0.1:{reader.Port}", ["Antennas"] = "1,2", ["ReaderId"] = "dock-uhf" });

        await Harness.Until(() => h.Of("tag-read").Count >= 2);
        var (first, second) = (h.Of("tag-read")[0].Data, h.Of("tag-read")[1].Data);
        Assert.Equal("E28011700000020A1B2C3D4E", first["epc"]);
        // Antenna and RSSI arrive as integers, not strings.
        Assert.Equal(1, first["antenna"]);
        Assert.Equal(-61, first["rssi"]);
        Assert.Equal("dock-uhf", first["readerId"]);
        Assert.Equal(1, first["readCount"]);
        Assert.Equal(2, second["antenna"]);
        // The second line's RSSI is 0, and only negative RSSI values are kept.
        Assert.False(second.ContainsKey("rssi"));
    }

    [Fact]
    public async Task A_stop_while_the_reader_is_opening_waits_for_it_and_disconnects_it()
    {
        using var reader = new LineServer("E28011700000020A1B2C3D4E,1,-61");
        await using var h = await Harness.StartAsync("uhfreader", "UhfReader", "UhfReaderPlugin", new() { ["Host"] = $"127.0.0.1:{reader.Port}" });
        // Stops immediately after StartAsync returns, while the reader connection is still being
        // opened.
        await h.Plugin.StopAsync(CancellationToken.None); // at once: the reader is still being opened
        // Reads counted at the moment of stopping. After the one-second wait the count must not
        // have grown.
        var reads = h.Of("tag-read").Count;
        await Task.Delay(1000);

        var log = h.Logs.Lines.Select(l => l.Message).ToList();
        var started = log.FindIndex(m => m.Contains("UHF reader inventory started"));
        // The start line must be logged, since the index is at least 0, and it must come no later
        // than the stopped line. So the stop waited for the open before it finished.
        Assert.InRange(started, 0, log.FindIndex(m => m.Contains("UHF reader plugin stopped.")));
        Assert.Equal(reads, h.Of("tag-read").Count);
    }

    [Fact]
    public async Task Tag_write_answers_ok_false_with_the_reason()
    {
        // An empty Host gives a plugin with no reader connected, which the write results report.
        await using var h = await Harness.StartAsync("uhfreader", "UhfReader", "UhfReaderPlugin", new() { ["Host"] = "" });

        await h.Bus.PublishAsync(new DeviceEvent { Source = "host", Type = "tag-write", Data = new Dictionary<string, object> { ["commandId"] = 7L, ["epc"] = "E2801170AAAA" } });
        await h.Bus.PublishAsync(new DeviceEvent { Source = "host", Type = "tag-write", Data = new Dictionary<string, object> { ["commandId"] = 8L, ["epc"] = "" } });

        // No waiting is done: both results must be recorded by the time the two PublishAsync calls
        // return.
        var results = h.Of("tag-write-result").Select(e => e.Data).ToList();
        // The long command ids come back unchanged and in publish order.
        Assert.Equal([7L, 8L], results.Select(r => r["commandId"]));
        Assert.All(results, r => Assert.Equal(false, r["ok"]));
        Assert.Equal("No RFID writer connected on this gateway.", results[0]["error"]);
        Assert.Equal("No EPC supplied to write.", results[1]["error"]);
    }
}
