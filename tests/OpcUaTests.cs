/*
 * Reads OPC UA node values from an OpcUaServer started in the test. It checks one node-value event
 * per configured node, and that an endpoint with no listener produces retry warnings until the
 * plugin is stopped.
 */
using Microsoft.Extensions.Logging;
using ObteFen.StandIns;

namespace ObteFen.Plugins.Tests;

public class OpcUaTests
{
    [Fact]
    public async Task Two_nodes_give_two_node_value_events()
    {
        using var server = new OpcUaServer();
        // One node is identified by string and one by number. Values are set before the plugin
        // starts polling.
        server.Values["ns=2;s=Line1.Temperature"] = "21.5";
        server.Values["ns=2;i=5001"] = "true";
        await using var h = await Harness.StartAsync("opcua", "OpcUa", "OpcUaPlugin", new()
        {
            ["EndpointUrl"] = $"opc.tcp://127.0.0.1:{server.Port}", ["NodeIds"] = "ns=2;s=Line1.Temperature, ns=2;i=5001", ["PollSeconds"] = "10",
        });

        await Harness.Until(() => h.Of("node-value").Count >= 2);
        Assert.Equal(["ns=2;s=Line1.Temperature", "ns=2;i=5001"], h.Of("node-value").Select(e => e.Data["nodeId"]));
        Assert.Equal(["21.5", "true"], h.Of("node-value").Select(e => e.Data["value"]));
    }

    [Fact]
    public async Task An_endpoint_where_nothing_listens_is_retried_with_a_warning_until_stopped()
    {
        // A free port nothing listens on. It is not disposed with using, so the stopped log can be
        // checked after DisposeAsync.
        var h = await Harness.StartAsync("opcua", "OpcUa", "OpcUaPlugin",
            new() { ["EndpointUrl"] = $"opc.tcp://127.0.0.1:{TcpStandIn.FreePort()}", ["NodeIds"] = "ns=2;i=1" });

        await Harness.Until(() => h.Logs.Has(LogLevel.Warning, "retrying in 5s"));
        await h.DisposeAsync();
        Assert.True(h.Logs.Has(LogLevel.Information, "OPC UA plugin stopped."));
    }
}
