/*
 * Runs an in-process MQTTnet broker on a free loopback port. One test checks messages flowing both
 * ways between broker and bus, and that incoming messages are not republished. The other checks
 * that a plugin started with no broker listening connects and subscribes once a broker comes up.
 */
using System.Collections.Concurrent;
using System.Net;
using MQTTnet;
using MQTTnet.Server;
using ObteFen.StandIns;

namespace ObteFen.Plugins.Tests;

public class MqttTests
{
    /// <summary>
    /// Binds only to the loopback address on the given port, and returns after the broker has
    /// started.
    /// </summary>
    private static async Task<MqttServer> BrokerAsync(int port)
    {
        var factory = new MqttServerFactory();
        var broker = factory.CreateMqttServer(factory.CreateServerOptionsBuilder()
            .WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port).Build());
        await broker.StartAsync();
        return broker;
    }

    [Fact]
    public async Task Subscribed_messages_arrive_and_bus_events_are_published_under_the_prefix_but_not_echoed()
    {
        var port = TcpStandIn.FreePort();
        using var broker = await BrokerAsync(port);

        var received = new ConcurrentQueue<(string Topic, string Payload)>();
        // A separate client subscribed to out/# sees what the plugin publishes under the prefix.
        using var watcher = new MqttClientFactory().CreateMqttClient();
        watcher.ApplicationMessageReceivedAsync += e =>
        {
            received.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        await watcher.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).WithClientId("watcher").Build());
        await watcher.SubscribeAsync("out/#");

        await using var h = await Harness.StartAsync("mqtt", "Mqtt", "MqttPlugin", new()
        {
            ["Host"] = "127.0.0.1", ["Port"] = port.ToString(), ["Topics"] = "plant/#",
            ["PublishBusEvents"] = "true", ["PublishPrefix"] = "out",
        });

        // Matches the plugin's plant/# subscription. It does not match the watcher's out/#, so it
        // does not land in received.
        await watcher.PublishStringAsync("plant/line1/temp", "21.5");
        await Harness.Until(() => h.Of("mqtt-message").Count == 1);
        Assert.Equal("plant/line1/temp", h.Of("mqtt-message")[0].Data["topic"]);
        Assert.Equal("21.5", h.Of("mqtt-message")[0].Data["payload"]);

        // A bus event from source gps with type position should go out on out/gps/position with
        // Data serialized as JSON.
        await h.Bus.PublishAsync(new() { Source = "gps", Type = "position", Data = new Dictionary<string, object> { ["lat"] = 1.5 } });
        await Harness.Until(() => !received.IsEmpty);
        // The extra wait lets any echo arrive before Single is asserted. The plugin's own
        // mqtt-message event from the earlier message must not be republished.
        await Task.Delay(300);
        var (topic, payload) = Assert.Single(received);
        Assert.Equal("out/gps/position", topic);
        Assert.Equal("""{"lat":1.5}""", payload);
    }

    [Fact]
    public async Task A_broker_down_at_startup_is_connected_and_subscribed_once_it_is_up()
    {
        var port = TcpStandIn.FreePort();
        await using var h = await Harness.StartAsync("mqtt", "Mqtt", "MqttPlugin", new()
        {
            ["Host"] = "127.0.0.1", ["Port"] = port.ToString(), ["Topics"] = "plant/#",
        });
        // StartAsync returns with a warning instead of throwing when nothing listens on the port.
        Assert.True(h.Logs.Has(Microsoft.Extensions.Logging.LogLevel.Warning, "MQTT plugin: could not connect"));

        using var broker = await BrokerAsync(port);
        // Allows 20 seconds for the plugin's reconnect attempts to reach the newly started broker.
        await Harness.Until(() => h.Logs.Has(Microsoft.Extensions.Logging.LogLevel.Information, "MQTT connected"), 20);
        // The message is injected from the broker side, so no extra client is needed.
        await broker.InjectApplicationMessage(new InjectedMqttApplicationMessage(
            new MqttApplicationMessageBuilder().WithTopic("plant/line2/temp").WithPayload("19").Build()));
        await Harness.Until(() => h.Of("mqtt-message").Count == 1);
        Assert.Equal("plant/line2/temp", h.Of("mqtt-message")[0].Data["topic"]);
        // The using declarations dispose broker before h. Without this line, the plugin would
        // first stop only after the broker was already gone.
        await h.Plugin.StopAsync(CancellationToken.None); // while the broker is still up
    }
}
