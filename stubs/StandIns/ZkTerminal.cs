using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace ObteFen.StandIns;

/// <summary>
/// Stand-in for a ZKTeco / eSSL attendance terminal on its TCP port. It speaks the ZK TCP framing
/// (header 50 50 82 7D, length, checksummed inner packet), answers CMD_CONNECT with a session id
/// (ACK_UNAUTH while a comm key is set, until CMD_AUTH brings the key's value), DISABLE / ENABLE /
/// EXIT with ACK_OK, GET_FREE_SIZES with the record count, and CMD_ATTLOG_RRQ with PREPARE_DATA,
/// DATA (40- or 16-byte attendance records) and ACK_OK, from the punches it holds. It computes
/// nothing else.
/// </summary>
public sealed class ZkTerminal(int port = 0, int commKey = 0, int recordSize = 40) : TcpStandIn(port)
{
    private const int CmdConnect = 1000, CmdExit = 1001, CmdEnable = 1002, CmdDisable = 1003, CmdAttLog = 13;
    private const int CmdAuth = 1102, CmdFreeSizes = 50;
    private const int AckOk = 2000, AckError = 2001, AckUnauth = 2005, PrepareData = 1500, Data = 1501;

    private readonly List<Punch> _punches = new();
    private int _nextSession = 4321;

    public sealed record Punch(string UserId, DateTime Time, int Verify, int State);

    public void Add(string userId, DateTime time, int verify = 1, int state = 0)
    {
        lock (_punches) _punches.Add(new Punch(userId, time, verify, state));
    }

    /// <summary>Punches from lines <c>userId,yyyy-MM-dd HH:mm:ss[,verify[,state]]</c>.</summary>
    public void AddLines(IEnumerable<string> lines)
    {
        foreach (var line in lines.Where(l => l.Trim().Length > 0))
        {
            var f = line.Split(',', StringSplitOptions.TrimEntries);
            Add(f[0], DateTime.ParseExact(f[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                f.Length > 2 ? int.Parse(f[2]) : 1, f.Length > 3 ? int.Parse(f[3]) : 0);
        }
    }

    protected override async Task ServeAsync(NetworkStream stream)
    {
        var session = 0;
        var authed = commKey == 0;
        // The punches counted by GET_FREE_SIZES are the ones sent, as on a terminal disabled for
        // the read.
        Punch[]? held = null;
        while (true)
        {
            // A closed connection ends in EndOfStreamException, which the base class takes as the end.
            var header = new byte[8];
            await stream.ReadExactlyAsync(header);
            // A frame without the terminal's header is not answered: the connection is dropped.
            if (header[0] != 0x50 || header[1] != 0x50 || header[2] != 0x82 || header[3] != 0x7D) return;
            var packet = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4))];
            if (packet.Length < 8) return;
            await stream.ReadExactlyAsync(packet);
            var command = BinaryPrimitives.ReadUInt16LittleEndian(packet);
            var replyId = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(6));
            var sum = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(2));
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), 0);
            if (sum != Checksum(packet))
            {
                await SendAsync(stream, AckError, session, replyId, []);
                continue;
            }

            switch (command)
            {
                case not (CmdConnect or CmdAuth or CmdExit) when !authed:
                    await SendAsync(stream, AckUnauth, session, replyId, []);
                    break;
                case CmdConnect:
                    session = Interlocked.Increment(ref _nextSession) & 0xFFFF;
                    await SendAsync(stream, authed ? AckOk : AckUnauth, session, replyId, []);
                    break;
                case CmdAuth:
                    authed = packet.AsSpan(8).SequenceEqual(AuthKey(commKey, session));
                    await SendAsync(stream, authed ? AckOk : AckUnauth, session, replyId, []);
                    break;
                case CmdFreeSizes:
                    lock (_punches) held = _punches.ToArray();
                    var sizes = new byte[80];
                    BinaryPrimitives.WriteInt32LittleEndian(sizes.AsSpan(32), held.Length);
                    await SendAsync(stream, AckOk, session, replyId, sizes);
                    break;
                case CmdDisable or CmdEnable:
                    await SendAsync(stream, AckOk, session, replyId, []);
                    break;
                case CmdExit:
                    await SendAsync(stream, AckOk, session, replyId, []);
                    return;
                case CmdAttLog:
                    var records = Records(held);
                    var size = new byte[4];
                    BinaryPrimitives.WriteUInt32LittleEndian(size, (uint)records.Length);
                    await SendAsync(stream, PrepareData, session, replyId, size);
                    await SendAsync(stream, Data, session, replyId, records);
                    await SendAsync(stream, AckOk, session, replyId, []);
                    break;
                default:
                    await SendAsync(stream, AckError, session, replyId, []);
                    break;
            }
        }
    }

    /// <summary>40-byte records: uid, 24-byte user id, verify, packed time, state, 8 reserved.
    /// 16-byte records: uid as 32 bits, packed time, state, 7 reserved.</summary>
    private byte[] Records(Punch[]? punches)
    {
        if (punches is null) lock (_punches) punches = _punches.ToArray();
        var data = new byte[punches.Length * recordSize];
        for (var i = 0; i < punches.Length; i++)
        {
            var r = data.AsSpan(i * recordSize, recordSize);
            var p = punches[i];
            var uid = int.TryParse(p.UserId, out var n) ? n : i + 1;
            var t = p.Time;
            var packed = ((((t.Year - 2000) * 12 + t.Month - 1) * 31 + t.Day - 1) * 24L + t.Hour) * 3600 + t.Minute * 60 + t.Second;
            if (recordSize == 16)
            {
                BinaryPrimitives.WriteInt32LittleEndian(r, uid);
                BinaryPrimitives.WriteUInt32LittleEndian(r.Slice(4, 4), (uint)packed);
                r[8] = (byte)p.State;
                continue;
            }
            BinaryPrimitives.WriteUInt16LittleEndian(r, (ushort)uid);
            Encoding.ASCII.GetBytes(p.UserId, r.Slice(2, 24));
            r[26] = (byte)p.Verify;
            BinaryPrimitives.WriteUInt32LittleEndian(r.Slice(27, 4), (uint)packed);
            r[31] = (byte)p.State;
        }
        return data;
    }

    /// <summary>The CMD_AUTH value for a comm key: its bits reversed plus the session id, XORed
    /// with "ZKSO", the 16-bit halves swapped, then each byte XORed with 50 (the ticks) but the
    /// third, which is 50.</summary>
    private static byte[] AuthKey(int key, int session)
    {
        uint reversed = 0;
        for (var i = 0; i < 32; i++)
            if ((key >> i & 1) != 0) reversed |= 1u << (31 - i);
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(b, unchecked(reversed + (uint)session));
        for (var i = 0; i < 4; i++) b[i] ^= "ZKSO"u8[i];
        return [(byte)(b[2] ^ 50), (byte)(b[3] ^ 50), 50, (byte)(b[1] ^ 50)];
    }

    private static async Task SendAsync(NetworkStream stream, int command, int session, int replyId, byte[] data)
    {
        var frame = new byte[16 + data.Length];
        frame[0] = frame[1] = 0x50;
        frame[2] = 0x82;
        frame[3] = 0x7D;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(4), (uint)(8 + data.Length));
        var packet = frame.AsSpan(8);
        BinaryPrimitives.WriteUInt16LittleEndian(packet, (ushort)command);
        BinaryPrimitives.WriteUInt16LittleEndian(packet[4..], (ushort)session);
        BinaryPrimitives.WriteUInt16LittleEndian(packet[6..], (ushort)replyId);
        data.CopyTo(packet[8..]);
        BinaryPrimitives.WriteUInt16LittleEndian(packet[2..], Checksum(packet));
        await stream.WriteAsync(frame);
    }

    /// <summary>The ZK checksum: the 16-bit little-endian words summed with end-around carry, then
    /// complemented and brought back into range by adding 65535, as the terminals compute it.</summary>
    private static ushort Checksum(ReadOnlySpan<byte> p)
    {
        uint sum = 0;
        for (var i = 0; i < p.Length; i += 2)
            sum += i + 1 < p.Length ? (uint)(p[i] | p[i + 1] << 8) : p[i];
        while (sum > 0xFFFF) sum = (sum & 0xFFFF) + (sum >> 16);
        var complement = ~(int)sum;
        while (complement < 0) complement += 0xFFFF;
        return (ushort)complement;
    }
}
