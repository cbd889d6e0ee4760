using System.Net;
using System.Net.Sockets;

namespace ObteFen.StandIns;

/// <summary>
/// Stand-in for an OPC UA server, answering the plain line exchange of the stand-in client
/// (stubs/Workstation.UaClient): "READ &lt;nodeId&gt;" gets "VALUE &lt;text&gt;" from the node values
/// it is given, or "NONE" for an unknown node.
/// </summary>
public sealed class OpcUaServer : IDisposable
{
    private readonly TcpListener _listener;
    public Dictionary<string, string> Values { get; } = new();

    public OpcUaServer(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        using var reader = new StreamReader(client.GetStream());
        await using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                string? value = null;
                if (line.StartsWith("READ "))
                    lock (Values) Values.TryGetValue(line["READ ".Length..], out value);
                await writer.WriteLineAsync(value is null ? "NONE" : "VALUE " + value);
            }
        }
        catch (IOException) { }
    }

    public void Dispose() => _listener.Stop();
}
