/*
 * Reads node values one line per node over a plain TCP connection.
 */
using System.Net.Sockets;
using Workstation.ServiceModel.Ua;

// Stand-in for Workstation.UaClient, which the registry does not serve: only the members
// OpcUaPlugin calls. OPC UA's binary protocol is not rebuilt; the channel asks a stand-in server
// (stubs/StandIns/OpcUaServer.cs) for node values over plain lines: "READ <nodeId>" answered by
// "VALUE <text>" or "NONE".

namespace Workstation.ServiceModel.Ua
{
    public enum ApplicationType { Server, Client }

    public sealed class ApplicationDescription
    {
        public string? ApplicationName { get; set; }
        public string? ApplicationUri { get; set; }
        public ApplicationType ApplicationType { get; set; }
    }

    public interface IUserIdentity;

    public sealed class AnonymousIdentity : IUserIdentity;

    public static class AttributeIds
    {
        public const uint Value = 13;
    }

    public sealed class NodeId(string text)
    {
        public static NodeId Parse(string text) => new(text.Trim());
        public override string ToString() => text;
    }

    public sealed class ReadValueId
    {
        public NodeId? NodeId { get; set; }
        public uint AttributeId { get; set; }
    }

    public sealed class ReadRequest
    {
        public ReadValueId[]? NodesToRead { get; set; }
    }

    public sealed class DataValue(object? value)
    {
        public object? Value { get; } = value;
    }

    public sealed class ReadResponse
    {
        public DataValue[]? Results { get; init; }
    }
}

namespace Workstation.ServiceModel.Ua.Channels
{
    /// <summary>
    /// Description, certificate store, identity and security policy go unused here, unlike the
    /// library's secured session.
    /// </summary>
    public sealed class ClientSessionChannel(ApplicationDescription localDescription, object? certificateStore,
        IUserIdentity userIdentity, string endpointUrl, string? securityPolicyUri = null)
    {
        private TcpClient? _tcp;
        private StreamReader? _reader;
        private StreamWriter? _writer;

        /// <summary>Connects to the endpoint's host and port (opc.tcp://host:port/...); throws when nothing listens.</summary>
        public async Task OpenAsync(CancellationToken token = default)
        {
            var uri = new Uri(endpointUrl);
            _tcp = new TcpClient();
            await _tcp.ConnectAsync(uri.Host, uri.Port, token);
            var stream = _tcp.GetStream();
            _reader = new StreamReader(stream);
            _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
        }

        public async Task<ReadResponse> ReadAsync(ReadRequest request, CancellationToken token = default)
        {
            if (_writer is null || _reader is null) throw new InvalidOperationException("The channel is not open.");
            var results = new List<DataValue>();
            foreach (var node in request.NodesToRead ?? [])
            {
                await _writer.WriteLineAsync($"READ {node.NodeId}");
                var answer = await _reader.ReadLineAsync(token) ?? throw new IOException("The server closed the channel.");
                // Values come back as strings, or null for an unknown node, where the library
                // gives typed values with status codes.
                results.Add(new DataValue(answer.StartsWith("VALUE ") ? answer["VALUE ".Length..] : null));
            }
            return new ReadResponse { Results = results.ToArray() };
        }

        public Task CloseAsync(CancellationToken token = default)
        {
            _tcp?.Dispose();
            return Task.CompletedTask;
        }
    }
}
