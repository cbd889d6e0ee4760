using System.Net.Sockets;

namespace ObteFen.StandIns;

/// <summary>
/// Stand-in for an OPC UA server, answering the plain line exchange of the stand-in client
/// (stubs/Workstation.UaClient): "READ &lt;nodeId&gt;" gets "VALUE &lt;text&gt;" from the node values
/// it is given, or "NONE" for an unknown node.
/// </summary>
public sealed class OpcUaServer(int port = 0) : TcpStandIn(port)
{
    public Dictionary<string, string> Values { get; } = new();

    protected override async Task ServeAsync(NetworkStream stream)
    {
        using var reader = new StreamReader(stream);
        await using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        while (await reader.ReadLineAsync() is { } line)
        {
            string? value = null;
            if (line.StartsWith("READ "))
                lock (Values) Values.TryGetValue(line["READ ".Length..], out value);
            await writer.WriteLineAsync(value is null ? "NONE" : "VALUE " + value);
        }
    }
}
