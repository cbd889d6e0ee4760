/*
 * Polls a Modbus TCP device for one configured block of registers or coils and publishes each read
 * as a "register" DeviceEvent on the plugin bus. StartAsync reads settings from the plugin
 * configuration and starts a background loop it does not await, keeping the task and a linked
 * cancellation source in fields. StopAsync cancels that source and awaits the loop. DisposeAsync
 * then releases the source. The loop reconnects after network or device errors.
 */
using System.Net.Sockets;
using ObteFen.Plugin.SDK;
using Microsoft.Extensions.Logging;
using NModbus;

namespace ObteFen.Plugin.Modbus;

public sealed class ModbusPlugin : IPlugin, IAsyncDisposable
{
    public string Id => "modbus";

    private IPluginContext? _context;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;
        var c = context.Configuration;
        var host = c.GetValueOrDefault("Host");
        // With no Host, no loop or token source is created, so StopAsync only logs.
        if (string.IsNullOrWhiteSpace(host))
        {
            context.Logger.LogWarning("Modbus plugin: no Host configured; idling (no PLC bound).");
            return Task.CompletedTask;
        }

        // Missing or unparseable settings fall back to the defaults on the right: port 502, unit
        // 1, start 0, count 8, 5 seconds.
        var port = int.TryParse(c.GetValueOrDefault("Port"), out var p) ? p : 502;
        var unit = byte.TryParse(c.GetValueOrDefault("UnitId"), out var u) ? u : (byte)1;
        var start = ushort.TryParse(c.GetValueOrDefault("Start"), out var s) ? s : (ushort)0;
        var count = ushort.TryParse(c.GetValueOrDefault("Count"), out var n) ? n : (ushort)8;
        var kind = (c.GetValueOrDefault("Kind") ?? "holding").ToLowerInvariant();
        var secs = int.TryParse(c.GetValueOrDefault("PollSeconds"), out var ps) ? ps : 5;

        // Linking means cancelling either the host token or _cts stops the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = PollLoopAsync(host, port, unit, start, count, kind, TimeSpan.FromSeconds(secs), _cts.Token);
        context.Logger.LogInformation(
            "Modbus plugin polling {Host}:{Port} unit {Unit} {Kind}[{Start}..{End}].",
            host, port, unit, kind, start, start + count - 1);
        return Task.CompletedTask;
    }

    private async Task PollLoopAsync(string host, int port, byte unit, ushort start, ushort count,
        string kind, TimeSpan poll, CancellationToken ct)
    {
        var log = _context!.Logger;
        var factory = new ModbusFactory();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port, ct);
                using var master = factory.CreateMaster(client);
                log.LogInformation("Modbus connected: {Host}:{Port}.", host, port);

                while (!ct.IsCancellationRequested)
                {
                    // Any kind other than "input" or "coil" reads holding registers, so "Coils"
                    // (lowercased to "coils") reads holding registers. These reads get no token,
                    // so a stop takes effect after the current read.
                    object raw = kind switch
                    {
                        "input" => master.ReadInputRegisters(unit, start, count),
                        "coil" => master.ReadCoils(unit, start, count),
                        _ => master.ReadHoldingRegisters(unit, start, count),
                    };

                    // Copies typed arrays into object arrays so the event data holds boxed values.
                    object values = raw switch
                    {
                        ushort[] u => u.Select(x => (object)x).ToArray(),
                        bool[] b => b.Select(x => (object)x).ToArray(),
                        _ => raw,
                    };

                    var data = new Dictionary<string, object?>
                    {
                        ["kind"] = kind,
                        ["start"] = start,
                        ["values"] = values,
                    };
                    log.LogInformation("Modbus read {Kind}[{Start}] x{Count}.", kind, start, count);
                    await _context!.Bus.PublishAsync(
                        new DeviceEvent { Source = Id, Type = "register", TimestampUtc = DateTimeOffset.UtcNow, Data = data },
                        ct);

                    await Task.Delay(poll, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during connect, publish or delay ends the loop without a retry.
                break;
            }
            catch (Exception ex) when (ex is SocketException or IOException or SlaveException)
            {
                log.LogWarning("Modbus {Host}:{Port} error ({Msg}); retrying in 5s.", host, port, ex.Message);
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (_cts is not null) await _cts.CancelAsync();
        if (_loop is not null)
        {
            try { await _loop; }
            catch (OperationCanceledException) { }
        }
        _context?.Logger.LogInformation("Modbus plugin stopped.");
    }

    public ValueTask DisposeAsync()
    {
        _cts?.Dispose();
        return ValueTask.CompletedTask;
    }
}
