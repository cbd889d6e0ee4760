using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ObteFen.Plugin.SDK;

namespace ObteFen.Example;

/// <summary>One plugins.json entry, and the host's part for it: load the type, give it a context.</summary>
public sealed record PluginEntry
{
    public required string Id { get; init; }
    public required string Assembly { get; init; }
    public required string Type { get; init; }
    public Dictionary<string, string> Configuration { get; init; } = new();
    public string? SerialHeader { get; init; }

    public static List<PluginEntry> Load(string path) =>
        JsonSerializer.Deserialize<List<PluginEntry>>(File.ReadAllText(path)) ?? [];

    /// <summary>OBTEFEN_DATA, else the common application data folder's "ObteFen Gateway", as the cursor stores choose.</summary>
    public static string DataDir =>
        Environment.GetEnvironmentVariable("OBTEFEN_DATA") is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObteFen Gateway");

    public IPlugin CreatePlugin()
    {
        // A bare file name is looked up beside the host, where its project references put every plugin.
        var path = Path.IsPathRooted(Assembly) ? Assembly : Path.Combine(AppContext.BaseDirectory, Assembly);
        var type = System.Reflection.Assembly.LoadFrom(path).GetType(Type, throwOnError: true)!;
        return (IPlugin)Activator.CreateInstance(type)!;
    }

    public PluginContext CreateContext(IEventBus bus, ILoggerFactory loggers) =>
        new(bus, loggers.CreateLogger(Type), Configuration, SerialHeader,
            new FileRawLog(Path.Combine(DataDir, Id, "raw.log")));
}

public sealed record PluginContext(
    IEventBus Bus,
    ILogger Logger,
    IReadOnlyDictionary<string, string> Configuration,
    string? SerialHeader,
    IRawLog RawLog) : IPluginContext;
