/*
 * Shared test scaffolding. Harness loads one plugin through its PluginEntry, wires it to an
 * in-memory bus and a capturing logger factory, records every bus event, and stops and disposes it
 * in order. LogCapture keeps all formatted log lines in a queue. StandInProcess starts an external
 * command and blocks until a ready text appears. LineServer and PtyPair use it to run socat as a
 * TCP line server or a pty pair.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ObteFen.Example;
using ObteFen.Plugin.SDK;
using ObteFen.StandIns;

namespace ObteFen.Plugins.Tests;

/// <summary>
/// Starts one plugin as the example host joins it (its plugins.json entry, bus and context),
/// records the bus events and the log lines.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    /// <summary>
    /// Tests publish commands on this bus, and the plugin publishes its events on it.
    /// </summary>
    public InMemoryEventBus Bus { get; } = new();
    public ConcurrentQueue<DeviceEvent> Events { get; } = new();
    public LogCapture Logs { get; } = new();
    public IPlugin Plugin { get; }
    public PluginContext Context { get; }
    private readonly ILoggerFactory _loggers;
    private readonly IDisposable _sub;

    public Harness(string id, string assembly, string type, Dictionary<string, string> config, string? serialHeader = null)
    {
        // Debug is the minimum level, so debug lines from the plugin also reach Logs.
        _loggers = LoggerFactory.Create(b => b.AddProvider(Logs).SetMinimumLevel(LogLevel.Debug));
        // The subscription is made before the plugin is created and started, so events published
        // during StartAsync are recorded.
        _sub = Bus.Subscribe(null, (e, _) => { Events.Enqueue(e); return ValueTask.CompletedTask; });
        // The short names expand by convention: for example assembly "GPS" and type "GpsPlugin"
        // give ObteFen.Plugin.GPS.dll and ObteFen.Plugin.GPS.GpsPlugin.
        var entry = new PluginEntry
        {
            Id = id, Assembly = $"ObteFen.Plugin.{assembly}.dll", Type = $"ObteFen.Plugin.{assembly}.{type}",
            Configuration = config, SerialHeader = serialHeader,
        };
        Plugin = entry.CreatePlugin();
        Context = entry.CreateContext(Bus, _loggers);
    }

    /// <summary>
    /// Returns only after the plugin's StartAsync has completed, so tests can assert start-up log
    /// lines at once.
    /// </summary>
    public static async Task<Harness> StartAsync(string id, string assembly, string type,
        Dictionary<string, string> config, string? serialHeader = null)
    {
        var h = new Harness(id, assembly, type, config, serialHeader);
        await h.Plugin.StartAsync(h.Context, CancellationToken.None);
        return h;
    }

    /// <summary>
    /// Returns a snapshot list: events that arrive after the call are not in it, so call it again
    /// after waiting.
    /// </summary>
    public List<DeviceEvent> Of(string type) => Events.Where(e => e.Type == type).ToList();

    /// <summary>Waits until <paramref name="done"/> holds, or fails after the timeout.</summary>
    public static async Task Until(Func<bool> done, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so one already true returns at once.
        // Otherwise it is polled every 50 ms until it holds or the time runs out.
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Condition not met in time.");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The stop is bounded to 20 seconds, and a timeout throws here. Loggers are disposed last,
        // so lines logged while stopping and disposing are still captured.
        await Plugin.StopAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20));
        await Plugin.DisposeAsync();
        _sub.Dispose();
        _loggers.Dispose();
    }
}

/// <summary>
/// Every logger it creates writes to the same queue. Dispose does nothing, so Lines stays readable
/// after the logger factory is disposed.
/// </summary>
public sealed class LogCapture : ILoggerProvider
{
    public ConcurrentQueue<(LogLevel Level, string Message)> Lines { get; } = new();
    public bool Has(LogLevel level, string text) => Lines.Any(l => l.Level == level && l.Message.Contains(text));
    public ILogger CreateLogger(string categoryName) => new Logger(this);
    public void Dispose() { }

    private sealed class Logger(LogCapture owner) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Reporting every level as enabled leaves the factory's minimum level as the only filter.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => owner.Lines.Enqueue((logLevel, formatter(state, exception)));
    }
}

/// <summary>
/// One of README's stand-in commands (socat, python3 -m http.server) as its own process, started
/// once it prints <c>ready</c> and killed on dispose.
/// </summary>
public sealed class StandInProcess : IDisposable
{
    private readonly System.Diagnostics.Process _process;

    public StandInProcess(string file, string arguments, string ready)
    {
        _process = new() { StartInfo = new(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true } };
        var started = new TaskCompletionSource();
        // Attached to both streams, so the ready text counts whichever stream it is printed on.
        void Seen(object _, System.Diagnostics.DataReceivedEventArgs e)
        {
            // TrySetResult tolerates the ready text appearing more than once.
            if (e.Data?.Contains(ready) == true) started.TrySetResult();
        }
        // The handlers are attached before Start and BeginOutputReadLine, so the first printed
        // lines are not missed.
        _process.OutputDataReceived += Seen;
        _process.ErrorDataReceived += Seen;
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Blocks the calling thread for up to 10 seconds waiting for the ready text.
        if (!started.Task.Wait(TimeSpan.FromSeconds(10)))
            throw new TimeoutException($"{file} {arguments} did not start.");
    }

    public void Dispose()
    {
        // Kill, then WaitForExit, so the process is gone before Dispose returns.
        _process.Kill();
        _process.WaitForExit();
    }
}

/// <summary>README's TCP line server: socat sends the first client the given lines, then closes.</summary>
public sealed class LineServer : IDisposable
{
    private readonly StandInProcess _socat;
    /// <summary>
    /// Field initializers run before the constructor body, so Port is already set when the socat
    /// arguments are built.
    /// </summary>
    public int Port { get; } = TcpStandIn.FreePort();

    public LineServer(params string[] lines)
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, lines);
        // The lines go into a temp file. socat's -u sends them one way from that file to the first
        // client accepted on the loopback port.
        _socat = new("socat", $"-d -d -u FILE:{file} TCP-LISTEN:{Port},bind=127.0.0.1,reuseaddr", "listening on");
    }

    public void Dispose() => _socat.Dispose();
}

/// <summary>A socat pty pair: the plugin opens <see cref="PortName"/>, the test plays the device on <see cref="DeviceEnd"/>.</summary>
public sealed class PtyPair : IDisposable
{
    private readonly StandInProcess _socat;
    /// <summary>
    /// Each pair gets its own temp directory, so the two link names never collide between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pty").FullName;
    public string PortName => Path.Combine(_dir, "port");
    public string DeviceEnd => Path.Combine(_dir, "device");

    public PtyPair() =>
        _socat = new("socat", $"-d -d pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={DeviceEnd}", "starting data transfer loop");

    public void Dispose() => _socat.Dispose();
}
