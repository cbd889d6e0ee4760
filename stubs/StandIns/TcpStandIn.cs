using System.Net;
using System.Net.Sockets;

namespace ObteFen.StandIns;

/// <summary>A loopback TCP listener handing each accepted connection to <see cref="ServeAsync"/>.</summary>
public abstract class TcpStandIn : IDisposable
{
    private readonly TcpListener _listener;

    protected TcpStandIn(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>A loopback port nothing listens on now, for a server that cannot take port 0.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Serves one connection until it ends; the connection is closed afterwards.</summary>
    protected abstract Task ServeAsync(NetworkStream stream);

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await ServeAsync(client.GetStream()); }
                    catch (Exception e) when (e is IOException or EndOfStreamException) { }
                }
            });
        }
    }

    public void Dispose() => _listener.Stop();
}
