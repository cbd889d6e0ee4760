using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObteFen.Plugin.SDK;
using Microsoft.Extensions.Logging;
using ModuleTech;

namespace ObteFen.Plugin.UhfReader;

/// <summary>
/// Plugin wrapping a fixed UHF RFID reader via the vendor ModuleTech .NET SDK.
///
/// Inventory runs continuously once the reader is open. For each tag read the plugin
/// publishes a sanitised `tag-read` DeviceEvent (epc, antenna, rssi, readerId,
/// readCount) rather than the SDK's own objects.
///
/// Tags are delivered asynchronously as `TagsRead` events after StartReading. A failure
/// during connect/init is logged and the plugin keeps idling.
/// </summary>
public sealed class UhfReaderPlugin : IPlugin, IAsyncDisposable
{
    private IPluginContext? _context;
    private string _readerId = "uhfreader";
    private Reader? _reader;
    private volatile bool _reading;
    private IDisposable? _writeSub;
    private Task? _open;

    public string Id => "uhfreader";

    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;

        // Reader id reported with every event; defaults to the plugin id.
        var cfg = context.Configuration;
        // An empty configured value also falls back to the plugin id.
        _readerId = cfg.GetValueOrDefault("ReaderId") is { Length: > 0 } id ? id : Id;

        // Subscribed before the Host check, so tag-write commands still get a reply while the
        // plugin idles.
        _writeSub = context.Bus.Subscribe("tag-write", OnTagWriteAsync);

        var host = cfg.GetValueOrDefault("Host");
        if (string.IsNullOrWhiteSpace(host))
        {
            context.Logger.LogWarning("UHF reader: no Host configured; idling (tag-write will report no writer).");
            return Task.CompletedTask;
        }

        var region = ParseRegion(cfg.GetValueOrDefault("Region"));
        var antennas = ParseAntennas(cfg.GetValueOrDefault("Antennas"));
        int? power = int.TryParse(cfg.GetValueOrDefault("Power"), out var p) ? p : null;

        // Connect/init/read stay off the caller's thread — opening the reader blocks. Stop waits
        // for this task, so a reader opened while stopping is still disconnected.
        _open = Task.Run(() =>
        {
            try
            {
                OpenReader(host, region, antennas, power);

                // Continuous inventory; tags arrive through the TagsRead event.
                _reader!.StartReading();
                // Set only after StartReading returns, so SafeDisconnect calls StopReading only
                // when reading actually began.
                _reading = true;
                context.Logger.LogInformation(
                    "UHF reader inventory started on {Host} (region {Region}, antennas {Ants}).",
                    host, region, string.Join(',', antennas));
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning(ex,
                    "UHF reader: could not start on {Host}; idling.", host);
                // Drops a partly opened reader so TryEncode reports no writer connected rather
                // than a half-initialised one.
                SafeDisconnect();
            }
        }, ct);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Open a reader connection and configure antenna power, read plan and
    /// background read options, then hook up the read events.
    /// </summary>
    private void OpenReader(string host, Region region, int[] antennas, int? power)
    {
        // Clears any earlier reader first so its event handlers are removed before a new instance
        // is wired up.
        SafeDisconnect();

        _reader = Reader.Create(host, region, antennas.Length);

        // Power: explicit value, else the device's reported ceiling.
        int pwr = power ?? (int)_reader.ParamGet("RfPowerMax")!;
        var pows = new AntPower[antennas.Length];
        for (var k = 0; k < antennas.Length; k++)
            pows[k] = new AntPower { AntId = (byte)antennas[k], ReadPower = (ushort)pwr, WritePower = (ushort)pwr };
        _reader.ParamSet("AntPowerConf", pows);

        // Gen2 simple plan over the configured antennas.
        _reader.ParamSet("ReadPlan",
            new SimpleReadPlan(TagProtocol.GEN2, antennas));

        // Non-fast background read; tags are handed to the registered TagsRead callback.
        var opt = new BackReadOption
        {
            IsFastRead = false,
            // No pause between inventory rounds; 200 ms read duration per antenna.
            ReadInterval = 0,
            ReadDuration = (ushort)(200 * antennas.Length),
            FRTMetadata = new BackReadOption.FastReadTagMetaData()
        };
        _reader.ParamSet("BackReadOption", opt);

        // Handlers are attached only after all parameters are set; SafeDisconnect detaches these
        // same two.
        _reader.TagsRead += OnTagsRead;
        _reader.ReadException += OnReadException;
    }

    /// <summary>Asynchronous delivery path — publish one sanitised event per tag.</summary>
    private void OnTagsRead(object? sender, Reader.TagsReadEventArgs args)
    {
        // Copied to a local so a concurrent change to _context cannot alter it between the check
        // and the loop.
        var ctx = _context;
        if (ctx is null)
            return;

        foreach (TagReadData tag in args.Tags)
        {
            ctx.Logger.LogInformation(
                "UHF tag: {Epc} (ant {Ant}, rssi {Rssi})",
                tag.EPCString, tag.Antenna, tag.Rssi);

            var data = new Dictionary<string, object?>
            {
                ["epc"] = tag.EPCString,
                ["antenna"] = tag.Antenna,
                ["readerId"] = _readerId,
                ["readCount"] = tag.ReadCount
            };
            // RSSI is included only when negative; a zero or positive value is left out of the
            // event.
            if (tag.Rssi < 0)
                data["rssi"] = tag.Rssi;

            // Fire-and-forget: the publish is not awaited, so a failure is not seen here and the
            // callback is not held up.
            ctx.Bus.PublishAsync(new DeviceEvent
            {
                Source = Id,
                Type = "tag-read",
                TimestampUtc = DateTimeOffset.UtcNow,
                Data = data
            }, default);
        }
    }

    private void OnReadException(object? sender, Reader.ReadExceptionEventArgs args)
    {
        var ctx = _context;
        if (ctx is null)
            return;

        ctx.Logger.LogWarning(
            "UHF reader inventory error: {Error}",
            args.ReaderException?.Message);
    }

    private static Region ParseRegion(string? name)
        => Enum.TryParse<Region>(name, ignoreCase: true, out var r) ? r : Region.EU3;

    private static int[] ParseAntennas(string? csv)
    {
        var ants = (csv ?? "1")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var n) ? n : 0)
            .Where(n => n > 0)
            .ToArray();
        // Never returns an empty array, so the power table, read plan and read duration always
        // cover at least one antenna.
        return ants.Length == 0 ? [1] : ants;
    }

    private void SafeDisconnect()
    {
        if (_reader is null) return;
        try
        {
            _reader.TagsRead -= OnTagsRead;
            _reader.ReadException -= OnReadException;
            // StopReading is skipped when inventory never started. Disconnect runs even when
            // StopReading throws, e.g. after a dropped connection.
            try { if (_reading) _reader.StopReading(); }
            finally { _reader.Disconnect(); }
        }
        catch
        {
            // ignore
        }
        finally
        {
            _reading = false;
            _reader = null;
        }
    }

    /// <summary>
    /// Command channel for <c>tag-write</c> DeviceEvents. Tag encoding is not
    /// supported, so this always answers <c>ok:false</c> with a reason rather than
    /// silently dropping the command.
    /// </summary>
    private async ValueTask OnTagWriteAsync(DeviceEvent cmd, CancellationToken ct)
    {
        var epc = cmd.Data.GetValueOrDefault("epc")?.ToString();
        var writer = cmd.Data.GetValueOrDefault("writer")?.ToString();
        var (ok, error) = TryEncode(epc);

        if (_context is not null)
            _context.Logger.LogInformation(
                "tag-write epc={Epc} writer={Writer} -> ok={Ok} {Error}",
                epc, writer ?? _readerId, ok, error);

        // A result is published only when the command carries a commandId; otherwise the outcome
        // is only logged.
        if (_context is not null
            && cmd.Data.TryGetValue("commandId", out var cid))
        {
            var data = new Dictionary<string, object?>
            {
                ["commandId"] = cid,
                ["command"] = "tag-write",
                ["writer"] = writer ?? _readerId,
                ["ok"] = ok
            };
            if (epc is not null)
                data["epc"] = epc;
            if (error is not null)
                data["error"] = error;

            await _context.Bus.PublishAsync(new DeviceEvent
            {
                Source = "rfid-writer",
                Type = "tag-write-result",
                TimestampUtc = DateTimeOffset.UtcNow,
                Data = data
            }, ct);
        }
    }

    /// <summary>
    /// Every path returns Ok=false; the order of checks decides which reason the caller sees.
    /// </summary>
    private (bool Ok, string? Error) TryEncode(string? epc)
    {
        if (string.IsNullOrWhiteSpace(epc))
            return (false, "No EPC supplied to write.");

        // Tag encoding is not wired up in this plugin; refuse explicitly rather than
        // pretending to write the tag.
        if (_reader is null || !_reading)
            return (false, "No RFID writer connected on this gateway.");

        return (false, "RFID tag encoding not yet enabled for this reader.");
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Unsubscribes first so no tag-write command runs against a reader that is being
        // disconnected.
        _writeSub?.Dispose();
        // The open task catches its own failures; only a start cancelled before it ran ends in a
        // throw.
        if (_open is not null) { try { await _open; } catch (OperationCanceledException) { } }
        SafeDisconnect();
        var ctx = _context;
        if (ctx is null) return;
        ctx.Logger.LogInformation("UHF reader plugin stopped.");
    }

    public async ValueTask DisposeAsync()
    {
        // Repeating this after StopAsync does nothing, because SafeDisconnect returns early once
        // _reader is null.
        if (_open is not null) { try { await _open; } catch (OperationCanceledException) { } }
        SafeDisconnect();
    }
}
