/*
 * Tests plugins that read lines from a TCP server. The GPS plugin turns NMEA GGA and RMC sentences
 * into signed position events. The RFID plugin turns comma-separated tag lines into tag-read
 * events, with config values used where a line omits a field.
 */
namespace ObteFen.Plugins.Tests;

public class LineReaderTests
{
    [Fact]
    public async Task Gps_GGA_and_RMC_give_signed_positions_and_a_fixless_GGA_gives_none()
    {
        // Three sentences: a GGA with a fix in the southern and western hemispheres, a GGA with
        // empty position fields and quality 0, and an RMC in the north and east.
        using var receiver = new LineServer(
            "$GPGGA,123519,4807.038,S,01131.000,W,1,08,0.9,545.4,M,46.9,M,,*47",
            "$GPGGA,123520,,,,,0,00,,,M,,M,,*66",
            "$GNRMC,123521,A,5130.000,N,00007.500,E,022.4,084.4,230394,003.1,W*6A");
        await using var h = await Harness.StartAsync("gps", "GPS", "GpsPlugin",
            new() { ["Host"] = "127.0.0.1", ["Port"] = receiver.Port.ToString() });

        await Harness.Until(() => h.Of("position").Count >= 2);
        // The short extra wait lets any unexpected third position arrive before the exact count is
        // asserted.
        await Task.Delay(200);
        var fixes = h.Of("position");
        Assert.Equal(2, fixes.Count);
        // 4807.038 with S reads as 48 degrees 7.038 minutes, giving -(48 + 7.038/60), about
        // -48.1173.
        Assert.Equal(-(48 + 7.038 / 60), (double)fixes[0].Data["lat"], 6);
        Assert.Equal(-(11 + 31.0 / 60), (double)fixes[0].Data["lon"], 6);
        // 5130.000 N gives 51 + 30/60 = 51.5. 00007.500 E gives 7.5/60 = 0.125.
        Assert.Equal(51.5, (double)fixes[1].Data["lat"], 6);
        Assert.Equal(0.125, (double)fixes[1].Data["lon"], 6);
    }

    [Fact]
    public async Task Rfid_tag_lines_give_tag_read_with_rssi_antenna_and_reader_id()
    {
        // The first line carries EPC, RSSI and antenna; the second carries the EPC alone.
        using var reader = new LineServer("E20034120156020A,-52,1", "E2009999");
        await using var h = await Harness.StartAsync("rfid", "RFID", "RfidPlugin",
            new() { ["Host"] = "127.0.0.1", ["Port"] = reader.Port.ToString(), ["Antenna"] = "dock-4", ["ReaderId"] = "gate-1" });

        await Harness.Until(() => h.Of("tag-read").Count >= 2);
        var (full, bare) = (h.Of("tag-read")[0].Data, h.Of("tag-read")[1].Data);
        Assert.Equal("E20034120156020A", full["epc"]);
        Assert.Equal(-52, full["rssi"]);
        // The antenna from the line, "1", wins over the configured "dock-4", which only the bare
        // line falls back to.
        Assert.Equal("1", full["antenna"]);
        Assert.Equal("gate-1", full["readerId"]);
        Assert.Equal("E2009999", bare["epc"]);
        Assert.Equal("dock-4", bare["antenna"]);
        Assert.False(bare.ContainsKey("rssi"));
    }
}
