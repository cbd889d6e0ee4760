using System.Buffers.Binary;
using System.Net.Sockets;

namespace NModbus;

// A small working Modbus TCP client standing in for the NModbus package, which the registry does
// not serve: only the members ModbusPlugin calls, written from the Modbus specification.

public sealed class ModbusFactory
{
    public IModbusMaster CreateMaster(TcpClient client) => new ModbusTcpMaster(client);
}

public interface IModbusMaster : IDisposable
{
    bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
}

/// <summary>An exception response from the slave (function code | 0x80).</summary>
public sealed class SlaveException(byte functionCode, byte exceptionCode)
    : Exception($"Slave exception: function {functionCode}, code {exceptionCode}.")
{
    public byte FunctionCode { get; } = functionCode;
    public byte SlaveExceptionCode { get; } = exceptionCode;
}

internal sealed class ModbusTcpMaster(TcpClient client) : IModbusMaster
{
    private ushort _transactionId;

    public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
    {
        var data = Request(slaveAddress, 0x01, startAddress, numberOfPoints);
        // Coils are packed eight to a byte, lowest address in the lowest bit.
        return Enumerable.Range(0, numberOfPoints).Select(i => (data[i / 8] >> (i % 8) & 1) == 1).ToArray();
    }

    public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
        Registers(Request(slaveAddress, 0x03, startAddress, numberOfPoints), numberOfPoints);

    public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
        Registers(Request(slaveAddress, 0x04, startAddress, numberOfPoints), numberOfPoints);

    private static ushort[] Registers(byte[] data, int count) =>
        Enumerable.Range(0, count).Select(i => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(i * 2))).ToArray();

    /// <summary>Sends one read request and returns the response's data bytes (after the byte count).</summary>
    private byte[] Request(byte unit, byte function, ushort start, ushort count)
    {
        var id = ++_transactionId;
        // MBAP header (transaction id, protocol 0, length of what follows, unit id), then the PDU.
        var frame = new byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(frame, id);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), 6);
        frame[6] = unit;
        frame[7] = function;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(8), start);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(10), count);
        var stream = client.GetStream();
        stream.Write(frame);

        var header = ReadExact(stream, 7);
        if (BinaryPrimitives.ReadUInt16BigEndian(header) != id)
            throw new IOException("Modbus response for another transaction.");
        var pdu = ReadExact(stream, BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1);
        if (pdu[0] == (function | 0x80))
            throw new SlaveException(function, pdu[1]);
        if (pdu[0] != function || pdu.Length < 2 || pdu.Length < 2 + pdu[1])
            throw new IOException("Malformed Modbus response.");
        return pdu[2..(2 + pdu[1])];
    }

    private static byte[] ReadExact(NetworkStream stream, int count)
    {
        var buf = new byte[count];
        stream.ReadExactly(buf);
        return buf;
    }

    public void Dispose() { }
}
