/*
 * Pulls attendance logs from a time-clock terminal over TCP. ConnectAsync opens the socket and
 * runs the connect handshake, answering an unauthorized reply with a comm key built from the
 * password and the device-assigned session id. Every request passes through SendRawAsync, which
 * advances a 16-bit reply counter and frames the packet. ReceiveAsync reads an 8-byte header and
 * then the payload, and records the session id from the first reply that carries a nonzero one.
 * ReadAttendanceAsync asks for the record count, streams the log until the device signals the end,
 * and passes both to the parser. ConnectAsync must run first, because it sets the stream that
 * every other call uses.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugin.Essl.Zk;

/// <summary>
/// Async client for the ZK / ZKTeco proprietary TCP protocol.
/// </summary>
internal sealed class ZkClient(string host, int port, int password, ILogger logger, int timeoutSeconds = 10)
    : IAsyncDisposable
{
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private int _sessionId;
    /// <summary>
    /// The first SendRawAsync masks 65534 + 1 to 65535, and the next one wraps to 0.
    /// </summary>
    private int _replyId = ZkProtocol.USHRT_MAX - 1;

    private TimeSpan Timeout => TimeSpan.FromSeconds(timeoutSeconds);

    public async Task ConnectAsync(CancellationToken ct)
    {
        _tcp = new TcpClient { NoDelay = true };
        using var cts = Linked(ct);
        await _tcp.ConnectAsync(host, port, cts.Token);
        _stream = _tcp.GetStream();

        (int reply, _) = await SendAsync(ZkProtocol.CMD_CONNECT, [], ct);
        // By this point ReceiveAsync has taken _sessionId from the connect reply, so the comm key
        // is built with the session the device chose.
        if (reply == ZkProtocol.CMD_ACK_UNAUTH)
        {
            logger.LogInformation("eSSL {Host}: device requires a comm key; authenticating.", host);
            byte[] key = ZkProtocol.MakeCommKey(password, _sessionId);
            (reply, _) = await SendAsync(ZkProtocol.CMD_AUTH, key, ct);
        }
        // This check covers the plain connect reply and the reply to CMD_AUTH alike.
        if (reply != ZkProtocol.CMD_ACK_OK)
        {
            throw new ZkException(
                $"Device refused the connection (reply {reply}).{(password == 0 ? " If the terminal has a Comm Key set, configure Password." : " Check the Password (Comm Key).")}");
        }

        logger.LogInformation("eSSL {Host}:{Port} connected (session {Session}).", host, port, _sessionId);
    }

    /// <summary>Lock the terminal while pulling, so no punches land mid-read.</summary>
    public Task DisableAsync(CancellationToken ct) => AckAsync(ZkProtocol.CMD_DISABLE_DEVICE, ct, "disable");

    public Task EnableAsync(CancellationToken ct) => AckAsync(ZkProtocol.CMD_ENABLE_DEVICE, ct, "enable");

    /// <summary>Reads the full attendance buffer (punches since the device's last clear).</summary>
    public async Task<IReadOnlyList<AttendanceRecord>> ReadAttendanceAsync(CancellationToken ct)
    {
        // The record count (the ninth int of the free-sizes reply) sets the record size.
        (int sizesReply, byte[] sizes) = await SendAsync(ZkProtocol.CMD_GET_FREE_SIZES, [], ct);
        // At least 36 bytes are needed so the four-byte read at offset 32 stays in range.
        if (sizesReply != ZkProtocol.CMD_ACK_OK || sizes.Length < 36)
            throw new ZkException($"Device did not report its record count (reply {sizesReply}).");
        int count = BinaryPrimitives.ReadInt32LittleEndian(sizes.AsSpan(32));

        // Only the request is sent here, because the reply can span several frames that the loop
        // below reads one at a time.
        await SendRawAsync(ZkProtocol.CMD_ATTLOG_RRQ, [], ct);

        var buffer = new List<byte>(capacity: 4096);
        int? expected = null;
        bool done = false;

        while (!done)
        {
            (int command, byte[] data) = await ReceiveAsync(ct);
            switch (command)
            {
                case ZkProtocol.CMD_ACK_OK:
                    done = true; // nothing to send — buffer is empty
                    break;
                case ZkProtocol.CMD_PREPARE_DATA:
                    if (data.Length >= 4)
                        expected = (int)BinaryPrimitives.ReadUInt32LittleEndian(data);
                    break;
                case ZkProtocol.CMD_DATA:
                    buffer.AddRange(data);
                    if (expected is { } total && buffer.Count >= total)
                        done = true;
                    break;
                case ZkProtocol.CMD_ACK_DATA: // direct payload, all in one packet
                    buffer.AddRange(data);
                    done = true;
                    break;
                case ZkProtocol.CMD_ACK_ERROR:
                    throw new ZkException("Device returned an error while reading attendance.");
                default:
                    // Any other reply is skipped, and it ends the loop only once more than
                    // 8,000,000 bytes have been collected.
                    if (buffer.Count > 8_000_000)
                        done = true;
                    break;
            }
        }

        byte[] bytes = buffer.ToArray();
        // Trim to the announced total so bytes past it don't break the record size.
        if (expected is { } len && bytes.Length > len)
            bytes = bytes[..len];
        logger.LogDebug("eSSL {Host}: attendance buffer {Bytes} bytes.", host, bytes.Length);
        // The count lets the parser choose the record size. For example, 400 bytes with a count of
        // 10 gives 40-byte records.
        return ZkProtocol.ParseAttendance(bytes, count);
    }

    public async Task ExitAsync(CancellationToken ct)
    {
        // A failed exit is logged and swallowed, so closing an already broken session does not
        // throw.
        try { await AckAsync(ZkProtocol.CMD_EXIT, ct, "exit"); }
        catch (Exception ex) { logger.LogDebug(ex, "eSSL {Host}: exit failed (ignored).", host); }
    }

    private async Task AckAsync(int command, CancellationToken ct, string what)
    {
        (int reply, _) = await SendAsync(command, [], ct);
        if (reply != ZkProtocol.CMD_ACK_OK)
            throw new ZkException($"Device did not acknowledge {what} (reply {reply}).");
    }

    private async Task<(int Command, byte[] Data)> SendAsync(int command, byte[] data, CancellationToken ct)
    {
        await SendRawAsync(command, data, ct);
        return await ReceiveAsync(ct);
    }

    private async Task SendRawAsync(int command, byte[] data, CancellationToken ct)
    {
        // The mask keeps the id within 16 bits, matching the ushort field it is written into.
        _replyId = (_replyId + 1) & ZkProtocol.USHRT_MAX;
        byte[] packet = ZkProtocol.BuildTcpPacket(command, _sessionId, _replyId, data);

        using var cts = Linked(ct);
        await _stream!.WriteAsync(packet, cts.Token);
    }

    private async Task<(int Command, byte[] Data)> ReceiveAsync(CancellationToken ct)
    {
        byte[] header = await ReadExactAsync(ZkProtocol.TcpHeaderLength, ct);
        // Header bytes 4–7 hold the inner packet length. Anything under 8 cannot hold the command,
        // checksum, session and reply id.
        int payloadLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
        if (payloadLength < 8 || payloadLength > 8_000_000)
            throw new ZkException($"Bad frame length {payloadLength} from device.");

        byte[] payload = await ReadExactAsync(payloadLength, ct);
        int command = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(0));
        int sessionId = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(4));
        // Only the first nonzero session id is kept; later replies never overwrite it.
        if (_sessionId == 0 && sessionId != 0)
            _sessionId = sessionId;

        // This drops the 8-byte inner header and returns only the payload.
        byte[] data = payload.Length > 8 ? payload[8..] : [];
        return (command, data);
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so the loop repeats, and one timeout covers the
    /// whole read.
    /// </summary>
    private async Task<byte[]> ReadExactAsync(int count, CancellationToken ct)
    {
        var buf = new byte[count];
        int read = 0;
        using var cts = Linked(ct);
        while (read < count)
        {
            int n = await _stream!.ReadAsync(buf.AsMemory(read, count - read), cts.Token);
            if (n == 0)
                throw new ZkException("Connection closed by device mid-frame.");
            read += n;
        }
        return buf;
    }

    /// <summary>
    /// Each call makes a new source that the caller disposes, so the timeout applies per operation
    /// and not per session.
    /// </summary>
    private CancellationTokenSource Linked(CancellationToken ct)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        return cts;
    }

    /// <summary>
    /// Before ConnectAsync both fields are null, and nothing is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_stream is not null)
            await _stream.DisposeAsync();
        _tcp?.Dispose();
    }
}

/// <summary>
/// Raised for device refusals, error replies, bad frame lengths and connections that close
/// mid-frame.
/// </summary>
internal sealed class ZkException(string message) : Exception(message);
