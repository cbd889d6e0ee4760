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
        await Harness.Until(() => output.ToString().Contains("capture"));
        stop.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(20));

        var evt = JsonDocument.Parse(output.ToString().Trim().Split('\n')[0]).RootElement;
        Assert.Equal("capture", evt.GetProperty("Type").GetString());
        Assert.Equal("host", evt.GetProperty("Source").GetString());
        Assert.Equal(3, evt.GetProperty("Data").GetProperty("n").GetInt32());
        Assert.True(logs.Has(LogLevel.Information, "Camera (no source) would capture"));
        // Every plugin but the camera idles with its own warning, and every one is stopped.
        Assert.Equal(13, logs.Lines.Count(l => l.Level == LogLevel.Warning && l.Message.Contains("configured; idling")));
        Assert.Equal(14, logs.Lines.Count(l => l.Message.Contains("plugin stopped.")));
    }

    [Fact]
    public void Command_data_become_plain_values()
    {
        var evt = Gateway.ParseCommand("""{"Type": "t", "Source": "me", "Data": {"n": 3, "x": 1.5, "ok": true, "tags": ["a"], "sub": {"k": "v"}}}""");
        Assert.Equal("me", evt.Source);
        Assert.Equal(3L, evt.Data["n"]);
        Assert.Equal(1.5, evt.Data["x"]);
        Assert.Equal(true, evt.Data["ok"]);
        Assert.Equal(new List<object?> { "a" }, evt.Data["tags"]);
        Assert.Equal("v", ((Dictionary<string, object>)evt.Data["sub"])["k"]);
    }

    [Fact]
    public async Task Bus_delivers_by_type_and_to_catch_all_subscribers_until_disposed()
    {
        var bus = new InMemoryEventBus();
        var seen = new List<string>();
        var typed = bus.Subscribe("a", (e, _) => { seen.Add("typed:" + e.Type); return ValueTask.CompletedTask; });
        using var all = bus.Subscribe(null, (e, _) => { seen.Add("all:" + e.Type); return ValueTask.CompletedTask; });
        Assert.Equal(1, bus.SubscriberCount("a"));

        await bus.PublishAsync(new() { Source = "s", Type = "a" });
        await bus.PublishAsync(new() { Source = "s", Type = "b" });
        typed.Dispose();
        await bus.PublishAsync(new() { Source = "s", Type = "a" });

        Assert.Equal(["typed:a", "all:a", "all:b", "all:a"], seen);
        Assert.Equal(0, bus.SubscriberCount("a"));
    }
}
