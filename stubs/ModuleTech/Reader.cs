/*
 * Reads comma-separated tag lines from the socket on a background task and raises one TagsRead
 * event per line. A missing or non-numeric antenna becomes 1, a missing or non-numeric RSSI
 * becomes 0, and lines with an empty first field are skipped. StopReading and Disconnect cancel
 * the read loop through its token source.
 */
using System.Globalization;
using System.Net.Sockets;

namespace ModuleTech;

// Stand-in for the UHF reader vendor's ModuleTech .NET SDK, which no registry serves: only the
// members UhfReaderPlugin calls. The reader itself is not rebuilt: Reader.Create connects over TCP
// to "host" or "host:port" (default port 8086), and StartReading turns each line "epc,antenna,rssi"
// that arrives there into a TagsRead event; a lost connection raises ReadException. Parameters are
// kept as set.

public enum Region { NA, EU, EU3, IN, CN }

public enum TagProtocol { GEN2 }

public sealed class AntPower
{
    public byte AntId { get; set; }
    public ushort ReadPower { get; set; }
    public ushort WritePower { get; set; }
}

public sealed class SimpleReadPlan(TagProtocol protocol, int[] antennas)
{
    public TagProtocol Protocol { get; } = protocol;
    public int[] Antennas { get; } = antennas;
}

public sealed class BackReadOption
{
    public bool IsFastRead { get; set; }
    public int ReadInterval { get; set; }
    public ushort ReadDuration { get; set; }
    public FastReadTagMetaData? FRTMetadata { get; set; }

    public sealed class FastReadTagMetaData;
}

public sealed class TagReadData
{
    public required string EPCString { get; init; }
    public int Antenna { get; init; }
    public int Rssi { get; init; }
    public int ReadCount { get; init; }
}

public sealed class ReaderException(string message, Exception? inner = null) : Exception(message, inner);

public sealed class Reader
{
    public const int DefaultPort = 8086;

    private readonly TcpClient _tcp;
    private readonly Dictionary<string, object?> _params = new() { ["RfPowerMax"] = 30 };
    private CancellationTokenSource? _reading;

    private Reader(TcpClient tcp) => _tcp = tcp;

    public event EventHandler<TagsReadEventArgs>? TagsRead;
    public event EventHandler<ReadExceptionEventArgs>? ReadException;

    /// <summary>Connects to the reader; throws when nothing listens there.</summary>
    public static Reader Create(string host, Region region, int antennaCount)
    {
        var colon = host.LastIndexOf(':');
        var port = colon > 0 ? int.Parse(host[(colon + 1)..], CultureInfo.InvariantCulture) : DefaultPort;
        var tcp = new TcpClient();
        tcp.Connect(colon > 0 ? host[..colon] : host, port);
        var reader = new Reader(tcp);
        reader._params["Region"] = region;
        reader._params["AntennaCount"] = antennaCount;
        return reader;
    }

    public object? ParamGet(string name) => _params.GetValueOrDefault(name);

    public void ParamSet(string name, object value) => _params[name] = value;

    public void StartReading()
    {
        _reading = new CancellationTokenSource();
        var ct = _reading.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                using var lines = new StreamReader(_tcp.GetStream(), leaveOpen: true);
                while (!ct.IsCancellationRequested)
                {
                    var line = await lines.ReadLineAsync(ct) ?? throw new ReaderException("Connection to the reader lost.");
                    var f = line.Split(',', StringSplitOptions.TrimEntries);
                    if (f[0].Length == 0) continue;
                    var tag = new TagReadData
                    {
                        EPCString = f[0],
                        Antenna = f.Length > 1 && int.TryParse(f[1], out var ant) ? ant : 1,
                        Rssi = f.Length > 2 && int.TryParse(f[2], out var rssi) ? rssi : 0,
                        ReadCount = 1,
                    };
                    TagsRead?.Invoke(this, new TagsReadEventArgs([tag]));
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                ReadException?.Invoke(this, new ReadExceptionEventArgs(
                    ex as ReaderException ?? new ReaderException("Connection to the reader lost.", ex)));
            }
        }, ct);
    }

    public void StopReading() => _reading?.Cancel();

    public void Disconnect()
    {
        _reading?.Cancel();
        _tcp.Dispose();
    }

    public sealed class TagsReadEventArgs(TagReadData[] tags) : EventArgs
    {
        public TagReadData[] Tags { get; } = tags;
    }

    public sealed class ReadExceptionEventArgs(ReaderException readerException) : EventArgs
    {
        public ReaderException ReaderException { get; } = readerException;
    }
}
