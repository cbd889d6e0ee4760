using System.Text.Json;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Protocol;
using ObteFen.Plugin.SDK;

namespace ObteFen.Plugin.Mqtt;

/// <summary>
/// MQTT intake (north) + publish (south). It connects to a broker, subscribes to configured topics,
/// and can publish device events from the bus back out under a topic prefix.
/// </summary>
public sealed class MqttPlugin : IPlugin, IAsyncDisposable
{
    private IPluginContext? _context;
    private IMqttClient? _client;
    private IDisposable? _busSub;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private string _publishPrefix = "obtefen";

    public string Id => "mqtt";

    public async Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;
        var cfg = context.Configuration;
        var host = cfg.GetValueOrDefault("Host");
        if (string.IsNullOrWhiteSpace(host)) { context.Logger.LogWarning("MQTT plugin: no Host configured; idling (no broker bound)."); return; }
        // An invalid or missing Port falls back to 1883.
        var port = int.TryParse(cfg.GetValueOrDefault("Port"), out var p) ? p : 1883;
        // A missing Topics setting subscribes to "#", every topic on the broker. "a, ,b" yields
        // two topics, because empty and blank entries are removed.
        var topics = (cfg.GetValueOrDefault("Topics") ?? "#").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty PublishPrefix falls back to the default, so published topics always begin with
        // a non-empty segment.
        _publishPrefix = cfg.GetValueOrDefault("PublishPrefix") is { Length: > 0 } pp ? pp : "obtefen";

        var opts = new MqttClientOptionsBuilder()
            .WithTcpServer(host, port)
            .WithClientId(cfg.GetValueOrDefault("ClientId") is { Length: > 0 } cid ? cid : "obtefen-gateway");
        if (cfg.GetValueOrDefault("Username") is { Length: > 0 } user)
            opts = opts.WithCredentials(user, cfg.GetValueOrDefault("Password") ?? "");

        _client = new MqttClientFactory().CreateMqttClient();
        // The handler is attached before connecting and subscribing, so messages that arrive right
        // after a subscribe are not missed.
        _client.ApplicationMessageReceivedAsync += OnMessageAsync;
        try
        {
            await _client.ConnectAsync(opts.Build(), ct);
            foreach (var t in topics)
                await _client.SubscribeAsync(t, MqttQualityOfServiceLevel.AtMostOnce, ct);
            context.Logger.LogInformation("MQTT connected to {Host}:{Port}; subscribed to {Topics}.", host, port, string.Join(", ", topics));
        }
        catch (Exception ex)
        {
            // Degrade, don't crash the appliance, if the broker is down; the loop below retries.
            context.Logger.LogWarning(ex, "MQTT plugin: could not connect to {Host}:{Port}; retrying in 5s.", host, port);
        }

        // Linked to the host token so either host shutdown or StopAsync ends the reconnect loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = ReconnectLoopAsync(opts.Build(), topics, host, port, _cts.Token);

        // Opt-in south path: mirror bus events out as MQTT messages.
        if (string.Equals(cfg.GetValueOrDefault("PublishBusEvents"), "true", StringComparison.OrdinalIgnoreCase))
            _busSub = context.Bus.Subscribe(null, ForwardToMqttAsync);
    }

    /// <summary>
    /// Every 5 s, reconnects a client that is down (broker down at startup, restarted or the
    /// network dropped) and subscribes its topics again, since a new clean session holds none.
    /// </summary>
    private async Task ReconnectLoopAsync(MqttClientOptions options, string[] topics, string host, int port, CancellationToken ct)
    {
        var log = _context!.Logger;
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
            if (_client!.IsConnected) continue;
            try
            {
                await _client.ConnectAsync(options, ct);
                foreach (var t in topics)
                    await _client.SubscribeAsync(t, MqttQualityOfServiceLevel.AtMostOnce, ct);
                log.LogInformation("MQTT connected to {Host}:{Port}; subscribed to {Topics}.", host, port, string.Join(", ", topics));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                log.LogWarning("MQTT broker {Host}:{Port} error ({Msg}); retrying in 5s.", host, port, ex.Message);
            }
        }
    }

    private async Task OnMessageAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        var context = _context; if (context is null) return;
        var topic = e.ApplicationMessage.Topic;
        // A null payload becomes "", so the event's payload entry is never null. The logged
        // "bytes" count is the string length in characters.
        var payload = e.ApplicationMessage.ConvertPayloadToString() ?? "";
        context.Logger.LogInformation("MQTT message on {Topic} ({Bytes} bytes).", topic, payload.Length);
        await context.Bus.PublishAsync(new DeviceEvent
        {
            Source = Id,
            Type = "mqtt-message",
            TimestampUtc = DateTimeOffset.UtcNow,
            Data = new Dictionary<string, object?> { ["topic"] = topic, ["payload"] = payload },
        });
    }

    private async ValueTask ForwardToMqttAsync(DeviceEvent evt, CancellationToken ct)
    {
        // Events from this plugin are skipped so a received MQTT message is not published back to
        // the broker and received again in a loop. Events arriving before the connection succeeds,
        // or after it drops, are dropped silently.
        if (_client is not { IsConnected: true } || evt.Source == Id) return; // don't echo our own
        // For example, prefix "obtefen", source "modbus" and type "reading" give
        // "obtefen/modbus/reading".
        var topic = $"{_publishPrefix}/{evt.Source}/{evt.Type}";
        var payload = JsonSerializer.Serialize(evt.Data);
        try { await _client.PublishStringAsync(topic, payload, qualityOfServiceLevel: MqttQualityOfServiceLevel.AtMostOnce, cancellationToken: ct); }
        catch (Exception ex) { _context?.Logger.LogWarning(ex, "MQTT publish to {Topic} failed.", topic); }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // The bus subscription is disposed before disconnecting, so no forward is attempted
        // against a client that is closing.
        _busSub?.Dispose();
        if (_cts is not null) await _cts.CancelAsync();
        if (_loop is not null) await _loop;
        if (_client is not null)
        {
            _client.ApplicationMessageReceivedAsync -= OnMessageAsync;
            if (_client.IsConnected) await _client.DisconnectAsync(cancellationToken: ct);
        }
        _context?.Logger.LogInformation("MQTT plugin stopped.");
    }

    public ValueTask DisposeAsync() { _client?.Dispose(); _cts?.Dispose(); return ValueTask.CompletedTask; }
}
