/*
 * Answers Modbus TCP reads (01, 03, 04) from the arrays it holds, echoing the request's ids.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace ObteFen.StandIns;

/// <summary>
/// Stand-in for a PLC's Modbus TCP server: holds the holding registers, input registers and coils
/// it is given (from address 0), answers functions 01, 03 and 04, and an exception response
/// (illegal data address) for a read outside what it holds.
/// </summary>
public sealed class ModbusPlc(int port = 0) : TcpStandIn(port)
{
    public ushort[] Holding { get; set; } = [];
    public ushort[] Input { get; set; } = [];
    public bool[] Coils { get; set; } = [];

    protected override async Task ServeAsync(NetworkStream stream)
    {
        // Every request is taken as 12 bytes, unlike a Modbus server, which goes by the MBAP
        // length field.
        var request = new byte[12];
        while (true)
        {
            await stream.ReadExactlyAsync(request);
            var function = request[7];
            var start = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(8));
            var count = BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(10));
            byte[] pdu = function switch
            {
                0x01 when start + count <= Coils.Length => Pack(function, Coils.Skip(start).Take(count).ToArray()),
                0x03 when start + count <= Holding.Length => Pack(function, Holding.AsSpan(start, count)),
                0x04 when start + count <= Input.Length => Pack(function, Input.AsSpan(start, count)),
                0x01 or 0x03 or 0x04 => [(byte)(function | 0x80), 0x02],
                _ => [(byte)(function | 0x80), 0x01],
            };
            var reply = new byte[7 + pdu.Length];
            request.AsSpan(0, 4).CopyTo(reply); // same transaction and protocol id
            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(4), (ushort)(pdu.Length + 1));
            reply[6] = request[6];
            pdu.CopyTo(reply, 7);
            await stream.WriteAsync(reply);
        }
    }

    private static byte[] Pack(byte function, ReadOnlySpan<ushort> registers)
    {
        var pdu = new byte[2 + registers.Length * 2];
        pdu[0] = function;
        pdu[1] = (byte)(registers.Length * 2);
        for (var i = 0; i < registers.Length; i++)
            BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(2 + i * 2), registers[i]);
        return pdu;
    }

    private static byte[] Pack(byte function, bool[] coils)
    {
        var pdu = new byte[2 + (coils.Length + 7) / 8];
        pdu[0] = function;
        pdu[1] = (byte)(pdu.Length - 2);
        for (var i = 0; i < coils.Length; i++)
            if (coils[i]) pdu[2 + i / 8] |= (byte)(1 << (i % 8));
        return pdu;
    }
}
