/*
 * Runs the whole gateway end to end. It loads the plugins.json copied beside the test binaries and
 * feeds one JSON command line through a reader. It checks that the command comes back on the
 * output writer as a host event, that the camera logs the capture, and that cancelling the token
 * stops every plugin.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ObteFen.Example;

namespace ObteFen.Plugins.Tests;

public class GatewayTests
{
    /// <summary>Every test's cursors and raw logs go to a scratch data dir.</summary>
    [ModuleInitializer]
    internal static void ScratchDataDir() =>
        Environment.SetEnvironmentVariable("OBTEFEN_DATA", Directory.CreateTempSubdirectory("obtefen-tests").FullName);

    [Fact]
    public async Task Host_starts_example_plugins_json_relays_a_command_line_and_stops_them_all()
    {
        var logs = new LogCapture();
        using var loggers = LoggerFactory.Create(b => b.AddProvider(logs));
        var output = new StringWriter();
        using var stop = new CancellationTokenSource();
        var input = new StringReader("""{"Type": "capture", "Data": {"n": 3}}""" + "\n");

        var run = Gateway.RunAsync(Path.Combine(AppContext.BaseDirectory, "plugins.json"), input, output, loggers, stop.Token);
        // Waits, by default up to 15 seconds, for the relayed command to reach the output before
        // stopping.
        await Harness.Until(() => output.ToString().Contains("capture"));
        stop.Cancel();
        // Cancellation alone must end RunAsync; if it has not finished within 20 seconds,
        // WaitAsync throws TimeoutException and the test fails.
        await run.WaitAsync(TimeSpan.FromSeconds(20));

        // Only the first output line is parsed, so any later lines cannot affect these asserts.
        var evt = JsonDocument.Parse(output.ToString().Trim().Split('\n')[0]).RootElement;
        Assert.Equal("capture", evt.GetProperty("Type").GetString());
        Assert.Equal("host", evt.GetProperty("Source").GetString());
        Assert.Equal(3, evt.GetProperty("Data").GetProperty("n").GetInt32());
        Assert.True(logs.Has(LogLevel.Information, "Camera (no source) would capture"));
        // Every plugin but the camera idles with its own warning, and every one is stopped.
        Assert.Equal(13, logs.Lines.Count(l => l.Level == LogLevel.Warning && l.Message.Contains("configured; idling")));
        // 14 stopped lines against 13 idling warnings means the camera is counted in the stops but
        // not in the idles.
        Assert.Equal(14, logs.Lines.Count(l => l.Message.Contains("plugin stopped.")));
    }
}
