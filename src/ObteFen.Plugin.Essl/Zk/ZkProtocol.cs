using System.Buffers.Binary;
using System.Text;

namespace ObteFen.Plugin.Essl.Zk;

/// <summary>
/// ZK / ZKTeco proprietary protocol: TCP framing, checksums, time codec and
/// attendance record parsing.
/// </summary>
internal static class ZkProtocol
{
    // Commands.
    public const int CMD_CONNECT = 1000;
    public const int CMD_EXIT = 1001;
    public const int CMD_ENABLE_DEVICE = 1002;
    public const int CMD_DISABLE_DEVICE = 1003;
    public const int CMD_AUTH = 1102;
    public const int CMD_ATTLOG_RRQ = 13; // read attendance records
    public const int CMD_GET_FREE_SIZES = 50; // record counts and capacities

    // Replies.
    public const int CMD_ACK_OK = 2000;
    public const int CMD_ACK_ERROR = 2001;
    public const int CMD_ACK_DATA = 2002;
    public const int CMD_ACK_UNAUTH = 2005;
    public const int CMD_PREPARE_DATA = 1500;
    public const int CMD_DATA = 1501;

    public const int USHRT_MAX = 65535;

    /// <summary>TCP frames are prefixed with the two machine-prepare words + the inner packet length.</summary>
    private const ushort MACHINE_PREPARE_1 = 0x50 << 0 | 0x50 << 8;       // 'P','P'
    private const ushort MACHINE_PREPARE_2 = 0x82 << 0 | 0x7D << 8;
    public const int TcpHeaderLength = 8;

    /// <summary>
    /// Wraps a serialized payload for TCP transport: 8-byte header {0x5050, 0x7D82,
    /// uint32 length} followed by the actual packet (inner checksum still included).
    /// </summary>
    public static byte[] BuildTcpPacket(int command, int sessionId, int replyId, ReadOnlySpan<byte> data)
    {
        byte[] inner = BuildStandardPacket(command, sessionId, replyId, data);
        var packet = new byte[TcpHeaderLength + inner.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(0), MACHINE_PREPARE_1);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), MACHINE_PREPARE_2);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), (uint)inner.Length);
        inner.CopyTo(packet.AsSpan(TcpHeaderLength));
        return packet;
    }

    /// <summary>
    /// Inner packet: command, checksum, session, replyId, then payload. The checksum
    /// covers the whole inner packet.
    /// </summary>
    private static byte[] BuildStandardPacket(int command, int sessionId, int replyId, ReadOnlySpan<byte> data)
    {
        var packet = new byte[8 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(0), (ushort)command);
        // The field is zero while summing, so the checksum does not include itself.
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), 0); // checksum placeholder
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(4), (ushort)sessionId);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(6), (ushort)replyId);
        data.CopyTo(packet.AsSpan(8));

        ushort checksum = Checksum(packet);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), checksum);
        return packet;
    }

    /// <summary>One's-complement sum over 16-bit words (trailing odd byte added alone).</summary>
    public static ushort Checksum(ReadOnlySpan<byte> p)
    {
        int sum = 0;
        int i = 0;
        for (; i + 1 < p.Length; i += 2)
        {
            // Words are little-endian. Subtracting 65535 folds the carry back in: 0xFFFF + 0x0002
            // = 0x10001 becomes 0x0002.
            sum += p[i] | (p[i + 1] << 8);
            if (sum > USHRT_MAX)
                sum -= USHRT_MAX;
        }
        // An odd final byte is added as the low byte of a word with no high byte.
        if (i < p.Length)
            sum += p[i];
        while (sum > USHRT_MAX)
            sum -= USHRT_MAX;

        // Complementing a non-negative int gives a negative value, which is brought back up by
        // adding 65535. A sum of 2 gives ~2 = -3, then 65532.
        sum = ~sum;
        while (sum < 0)
            sum += USHRT_MAX;
        return (ushort)sum;
    }

    /// <summary>
    /// Comm Key (device password) handshake value, sent in a CMD_AUTH request when
    /// the device replies CMD_ACK_UNAUTH to CMD_CONNECT.
    /// </summary>
    public static byte[] MakeCommKey(int key, int sessionId, int ticks = 50)
    {
        // Reverse the bit order of the 32-bit key.
        uint bits = (uint)key;
        uint k = 0;
        for (int i = 0; i < 32; i++)
        {
            k = (k << 1) | (bits & 1);
            bits >>= 1;
        }
        // Wrapping 32-bit add: the session id is added to the bit-reversed key.
        k = unchecked(k + (uint)sessionId);

        var temp = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(temp, k);
        temp[0] = (byte)('Z' ^ temp[0]);
        temp[1] = (byte)('K' ^ temp[1]);
        temp[2] = (byte)('S' ^ temp[2]);
        temp[3] = (byte)('O' ^ temp[3]);
        // The two 16-bit halves then swap places.
        temp = [temp[2], temp[3], temp[0], temp[1]];

        for (int i = 0; i < 4; i++)
        {
            int b = temp[i];
            switch (i)
            {
                // ticks (default 50) is XORed into every byte but the third, which is ticks itself.
                case 0: temp[i] = (byte)(b ^ ticks); break;
                case 1: temp[i] = (byte)(b ^ ticks); break;
                case 2: temp[i] = (byte)ticks; break;
                default: temp[i] = (byte)(b ^ ticks); break;
            }
        }
        return temp;
    }

    // ---- timestamp 'four-byte' codec (the device packs time into one uint32) ----

    public static DateTime DecodeTime(ReadOnlySpan<byte> four)
    {
        // Mixed radix from low to high: seconds, minutes, hours, days of a 31-day month, 12
        // months, then years from 2000. Example: 90061 decodes to 2000-01-02 01:01:01.
        ulong value = BinaryPrimitives.ReadUInt32LittleEndian(four);
        int second = (int)(value % 60);
        long a = (long)value / 60;
        int minute = (int)(a % 60);
        long b = a / 60;
        int hour = (int)(b % 24);
        long c = b / 24;
        // Every month is counted as 31 days, so values can name dates such as 31 April.
        int day = (int)(c % 31) + 1;
        long d = c / 31;
        int month = (int)(d % 12) + 1;
        int year = (int)((d / 12) + 2000);

        // Such impossible dates become MinValue, which ParseAttendance drops.
        try { return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified); }
        catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
    }

    /// <summary>
    /// Parses the concatenated CMD_DATA payload into attendance records. Record
    /// size is the buffer length over the record count: 40-byte vs 16-/8-byte records.
    /// </summary>
    public static IReadOnlyList<AttendanceRecord> ParseAttendance(byte[] data, int count)
    {
        var records = new List<AttendanceRecord>();
        if (data.Length == 0 || count <= 0)
            return records;

        // The length alone cannot tell the size (80 bytes are two 40-byte or five 16-byte records),
        // so the device's record count decides. Any other size yields no records.
        int size = data.Length % count == 0 ? data.Length / count : 0;
        if (size is not (40 or 16 or 8))
            return records;

        // The size divides the length, so every byte falls into exactly one record.
        for (int offset = 0; offset + size <= data.Length; offset += size)
        {
            ReadOnlySpan<byte> r = data.AsSpan(offset, size);

            if (size == 40)
            {
                // 2 uid / 24 str user_id / 1 verify / 4 time / 1 state / 8 reserved
                int uid = BinaryPrimitives.ReadUInt16LittleEndian(r[..2]);
                // A NUL-terminated, space-trimmed ASCII PIN of up to 24 bytes.
                string userId = ReadCString(r.Slice(2, 24));
                int verify = r[26];
                DateTime time = DecodeTime(r.Slice(27, 4));
                int state = r[31];
                // Rows whose time could not be decoded are skipped rather than reported.
                if (time != DateTime.MinValue)
                    records.Add(new AttendanceRecord(userId, time, verify, state, uid));
            }
            else
            {
                // 2 uid / 1 state (8-byte records) / time at offset 4 / state at 8 (16-byte)
                int uid = BinaryPrimitives.ReadUInt16LittleEndian(r[..2]);
                // Short records carry no PIN, so the internal user number is used as the user id.
                string userId = uid.ToString();
                // The size here is always 16 or 8, so the guard holds and the time is always read.
                int state = size == 16 ? r[8] : r[2];
                DateTime time = size >= 8 ? DecodeTime(r.Slice(4, 4)) : DateTime.MinValue;
                if (time != DateTime.MinValue)
                    records.Add(new AttendanceRecord(userId, time, 0, state, uid));
            }
        }
        return records;
    }

    private static string ReadCString(ReadOnlySpan<byte> span)
    {
        // With no NUL the whole field is used.
        int n = span.IndexOf((byte)0);
        if (n < 0) n = span.Length;
        return Encoding.ASCII.GetString(span[..n]).Trim();
    }
}

/// <summary>One decoded attendance log row.</summary>
/// <param name="UserId">Device user id (PIN).</param>
/// <param name="Time">Wall-clock time recorded on the terminal.</param>
/// <param name="Verify">Verification mode.</param>
/// <param name="State">Check-in / check-out code.</param>
/// <param name="Uid">Device's internal user number.</param>
internal sealed record AttendanceRecord(string UserId, DateTime Time, int Verify, int State, int Uid);
