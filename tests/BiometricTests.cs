/*
 * Runs the Biometric plugin in the harness against a line server and checks its raw log: the
 * header, a session line, the served lines in order, then the close notice; a whitespace-only host
 * must only warn and leave no log file.
 */
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugins.Tests;

public class BiometricTests
{
    [Fact]
    public async Task Lines_from_the_terminal_land_in_the_raw_log_after_header_and_session()
    {
        using var server = new LineServer("1,20240105 093001,0", "2,20240105 093015,1");
        await using var h = await Harness.StartAsync("biometric-" + Guid.NewGuid().ToString("N"), "Biometric", "BiometricPlugin",
            new() { ["Host"] = "127.0.0.1", ["Port"] = server.Port.ToString() }, serialHeader: "# HEADER zk-1");
        var log = ((ObteFen.Example.FileRawLog)h.Context.RawLog).Path;

        // The close notice is written after the served lines, so once it appears the indexed
        // asserts below read the whole session.
        await Harness.Until(() => File.Exists(log) && File.ReadAllText(log).Contains("Session closed by device"));
        var lines = File.ReadAllLines(log);
        Assert.Equal("# HEADER zk-1", lines[0]);
        Assert.StartsWith("# SESSION ", lines[1]);
        Assert.Equal("1,20240105 093001,0", lines[2]);
        Assert.Equal("2,20240105 093015,1", lines[3]);
        Assert.Contains("Session closed by device (no error)", lines[4]);
    }

    [Fact]
    public async Task Blank_host_idles_with_its_warning_and_writes_nothing()
    {
        await using var h = await Harness.StartAsync("biometric-" + Guid.NewGuid().ToString("N"), "Biometric", "BiometricPlugin",
            new() { ["Host"] = " " }, serialHeader: "# HEADER");
        Assert.True(h.Logs.Has(LogLevel.Warning, "Biometric plugin: no Host configured; idling"));
        // No log file at all shows that nothing, not even the header, was written while idling.
        Assert.False(File.Exists(((ObteFen.Example.FileRawLog)h.Context.RawLog).Path));
    }
}
