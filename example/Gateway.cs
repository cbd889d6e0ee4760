using System.Text.Json;
using Microsoft.Extensions.Logging;
using ObteFen.Plugin.SDK;

namespace ObteFen.Example;

/// <summary>
/// The gateway host's part: starts every plugins.json entry on one bus, writes each bus event as a
/// JSON line, publishes each JSON line read as a command event, and stops them all on the stop token.
/// </summary>
public static class Gateway
{
    public static async Task RunAsync(string pluginsJson, TextReader input, TextWriter output,
        ILoggerFactory loggers, CancellationToken stop)
    {
        var log = loggers.CreateLogger("ObteFen.Example");
        var bus = new InMemoryEventBus();
        var writeLock = new object();
        using var echo = bus.Subscribe(null, (evt, _) =>
        {
            lock (writeLock) { output.WriteLine(JsonSerializer.Serialize(evt)); output.Flush(); }
            return ValueTask.CompletedTask;
        });

        var plugins = new List<IPlugin>();
        foreach (var entry in PluginEntry.Load(pluginsJson))
        {
            try
            {
                var plugin = entry.CreatePlugin();
                await plugin.StartAsync(entry.CreateContext(bus, loggers), stop);
                plugins.Add(plugin);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Plugin {Id} could not be started.", entry.Id);
            }
        }
        log.LogInformation("Gateway running {Count} plugin(s); Ctrl+C stops.", plugins.Count);

        // Not awaited: with stdin closed or absent the host keeps running until the stop token.
        _ = Task.Run(() => RelayCommandsAsync(input, bus, log, stop), stop);
        try { await Task.Delay(Timeout.Infinite, stop); }
        catch (OperationCanceledException) { }

        foreach (var plugin in plugins)
        {
            try
            {
                await plugin.StopAsync(CancellationToken.None);
                await plugin.DisposeAsync();
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Plugin {Id} did not stop cleanly.", plugin.Id);
            }
        }
    }

    private static async Task RelayCommandsAsync(TextReader input, IEventBus bus, ILogger log, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && await input.ReadLineAsync(ct) is { } line)
        {
            if (line.Trim().Length == 0) continue;
            try
            {
                await bus.PublishAsync(ParseCommand(line), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogWarning("Command line not published ({Msg}): {Line}", ex.Message, line);
            }
        }
    }

    /// <summary>
    /// <c>{"Type": "...", "Data": {...}, "Source": "..."}</c> to a DeviceEvent whose Data holds plain
    /// values (string, long, double, bool, dictionaries, lists), as the plugins read them.
    /// </summary>
    private static DeviceEvent ParseCommand(string line)
    {
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        return new DeviceEvent
        {
            Source = root.TryGetProperty("Source", out var s) && s.GetString() is { Length: > 0 } source ? source : "host",
            Type = root.GetProperty("Type").GetString() ?? throw new FormatException("Type is required."),
            Data = root.TryGetProperty("Data", out var d) && Plain(d) is Dictionary<string, object> data ? data : new(),
        };
    }

    private static object? Plain(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? (object)l : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Object => e.EnumerateObject().ToDictionary(p => p.Name, p => Plain(p.Value)!),
        JsonValueKind.Array => e.EnumerateArray().Select(Plain).ToList(),
        _ => null,
    };
}
