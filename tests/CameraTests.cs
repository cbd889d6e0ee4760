/*
 * Runs the Camera plugin in the harness against python3's http.server serving a fixed image, and
 * checks that a capture command and a chained scan each save the snapshot under the save directory
 * and publish image-captured with trigger, size and path; without a URL nothing is saved,
 * published or created.
 */
using ObteFen.StandIns;

namespace ObteFen.Plugins.Tests;

public class CameraTests
{
    /// <summary>
    /// Compared byte for byte with each saved file, and its length with each event's bytes value.
    /// </summary>
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 0xFF, 0xD9];

    /// <summary>README's stand-in: python3's http.server on a free port, serving a folder that holds snapshot.jpg.</summary>
    private static (StandInProcess, string) Serve()
    {
        var folder = Directory.CreateTempSubdirectory("snapshot").FullName;
        File.WriteAllBytes(Path.Combine(folder, "snapshot.jpg"), Jpeg);
        var port = TcpStandIn.FreePort();
        // -u keeps python3's output unbuffered, so its "Serving HTTP" startup line is written at
        // once; --bind keeps the server on loopback only.
        var server = new StandInProcess("python3", $"-u -m http.server {port} --bind 127.0.0.1 --directory {folder}", "Serving HTTP");
        return (server, $"http://127.0.0.1:{port}/snapshot.jpg");
    }

    [Fact]
    public async Task Capture_command_and_chained_scan_save_the_snapshot_and_publish_image_captured()
    {
        var (server, url) = Serve();
        using var _ = server;
        var dir = Directory.CreateTempSubdirectory("captures").FullName;
        await using var h = await Harness.StartAsync("camera", "Camera", "CameraPlugin",
            new() { ["SnapshotUrl"] = url, ["SaveDirectory"] = dir, ["CaptureOnScan"] = "true" });

        await h.Bus.PublishAsync(new() { Source = "host", Type = "capture" });
        await Task.Delay(5); // distinct millisecond file names
        await h.Bus.PublishAsync(new() { Source = "barcode", Type = "scan", Data = new Dictionary<string, object> { ["barcode"] = "A1" } });

        var shots = h.Of("image-captured");
        // The triggers follow publish order: the host's capture command first, then the barcode
        // scan chained through CaptureOnScan.
        Assert.Equal(["host", "barcode"], shots.Select(e => e.Data["trigger"]));
        foreach (var shot in shots)
        {
            Assert.Equal(Jpeg.Length, shot.Data["bytes"]);
            Assert.Equal(Jpeg, File.ReadAllBytes((string)shot.Data["path"]));
            Assert.StartsWith(dir, (string)shot.Data["path"]);
        }
    }

    [Fact]
    public async Task Without_SnapshotUrl_nothing_is_saved_or_published()
    {
        // This path is never created by the test, so its absence afterwards shows the plugin made
        // no directory without a URL.
        var dir = Path.Combine(Path.GetTempPath(), "captures-" + Guid.NewGuid().ToString("N"));
        await using var h = await Harness.StartAsync("camera", "Camera", "CameraPlugin",
            new() { ["SaveDirectory"] = dir, ["CaptureOnScan"] = "true" });

        await h.Bus.PublishAsync(new() { Source = "host", Type = "capture" });

        Assert.Empty(h.Of("image-captured"));
        Assert.False(Directory.Exists(dir));
        Assert.True(h.Logs.Has(Microsoft.Extensions.Logging.LogLevel.Information, "Camera (no source) would capture"));
    }
}
