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
