/*
 * Polls a Tally XML server over HTTP, turns changed vouchers and masters into bus events, and
 * imports vouchers or ledgers pushed as commands. StartAsync reads the configuration, subscribes
 * PushAsync and starts PollLoopAsync, which runs SyncAsync once per cycle. SyncAsync and PushAsync
 * both take the one-slot gate, so only one of them sends requests to Tally at a time. SyncAsync
 * compares the company's AlterIDs with the cursor, exports from the cursor's marks, publishes
 * records not yet delivered and saves the advanced cursor. StopAsync removes the subscription,
 * cancels the loop and awaits it, and DisposeAsync frees the token source and the gate.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using ObteFen.Plugin.SDK;
using ObteFen.Plugin.Tally.Xml;
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugin.Tally;

/// <summary>
/// Tally connector over Tally's XML server (HTTP, port 9000 by default). Every <c>PollSeconds</c>
/// it reads the loaded company; when the company's voucher or master AlterID has passed the
/// cursor's, it exports what changed since then and publishes each voucher as <c>tally-voucher</c>
/// and each master as <c>tally-master</c>. The cursor (<see cref="SyncCursor"/>, persisted by
/// <see cref="CursorStore"/>) keeps the company, the high-water AlterIDs and a window of recent
/// keys, so the records at the high-water mark, which the next export returns again, are not
/// published twice. The first sync publishes everything Tally returns.
///
/// Commands handled on this instance's bus:
///   tally-push  { voucher: {...} | ledger: {...}, commandId? } builds the object with
///               <see cref="VoucherBuilder"/>, imports it and answers with <c>tally-push-result</c>.
/// </summary>
public sealed class TallyPlugin : IPlugin, IAsyncDisposable
{
    /// <summary>
    /// Shared by every instance. A request slower than 30 seconds fails with a
    /// TaskCanceledException while the loop's token is still live, so PollLoopAsync logs it as a
    /// warning and PushAsync answers it with ok=false.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The master kinds synced: Tally's element name and the kind named in the events.</summary>
    private static readonly (string Element, string Kind)[] MasterKinds =
        [("LEDGER", "Ledger"), ("STOCKITEM", "StockItem"), ("COSTCENTRE", "CostCentre"), ("GROUP", "Group"), ("UNIT", "Unit")];

    private readonly SemaphoreSlim _gate = new(1, 1);
    private IPluginContext? _context;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private IDisposable? _pushSub;
    /// <summary>
    /// Stays empty until StartAsync finds a Host, and PostAsync posts every envelope to it.
    /// </summary>
    private string _url = "";

    public string Id => "tally";

    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;
        var config = context.Configuration;
        var host = config.GetValueOrDefault("Host");
        if (string.IsNullOrWhiteSpace(host))
        {
            // Returns before subscribing or starting the loop, so _cts, _loop and _pushSub stay
            // null and StopAsync skips them. tally-push commands then get no answer.
            context.Logger.LogWarning("Tally plugin: no Host configured; idling (no Tally bound).");
            return Task.CompletedTask;
        }

        // A Port that is not an integer gives 9000. A PollSeconds that is not a positive integer
        // gives 60, so "0" or "abc" both poll every 60 seconds.
        var port = int.TryParse(config.GetValueOrDefault("Port"), out var p) ? p : 9000;
        var poll = int.TryParse(config.GetValueOrDefault("PollSeconds"), out var s) && s > 0 ? s : 60;
        _url = $"http://{host.Trim()}:{port}/";

        _pushSub = context.Bus.Subscribe("tally-push", PushAsync);
        // Linked to the start token, so cancelling either that token or this source through
        // StopAsync ends the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Not awaited: the loop runs on this call until its first await, store.Load included. The
        // task is kept so StopAsync can wait for it.
        _loop = PollLoopAsync(new CursorStore(Id, host.Trim(), port), poll, _cts.Token);
        context.Logger.LogInformation("Tally plugin syncing {Url} every {Poll}s.", _url, poll);
        return Task.CompletedTask;
    }

    private async Task PollLoopAsync(CursorStore store, int pollSeconds, CancellationToken ct)
    {
        var log = _context!.Logger;
        // Loaded once. After that the cursor lives in memory and changes only when SyncAsync
        // returns.
        var cursor = store.Load();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // One Tally session at a time: a push waits for a sync and the other way round.
                await _gate.WaitAsync(ct);
                try
                {
                    // When SyncAsync throws, the cursor is not replaced. Records published earlier
                    // in that pass are then exported and published again next cycle.
                    cursor = await SyncAsync(cursor, store, ct);
                }
                finally
                {
                    _gate.Release();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is HttpRequestException or SocketException or IOException
                                       or XmlException or OperationCanceledException)
            {
                // Tally closed, not serving XML, or busy: warn without a stack trace, retry next cycle.
                log.LogWarning("Tally {Url} sync failed ({Msg}); retrying next cycle.", _url, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception is logged with its stack trace. The loop still continues
                // after the delay.
                log.LogError(ex, "Tally {Url} unexpected error; retrying next cycle.", _url);
            }

            // Waits after every pass, whether it succeeded or failed. Cancellation during the wait
            // ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(pollSeconds), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One sync: company, then what changed since the cursor; returns the advanced cursor.</summary>
    private async Task<SyncCursor> SyncAsync(SyncCursor cursor, CursorStore store, CancellationToken ct)
    {
        var log = _context!.Logger;
        // A missing company becomes an XmlException, so the loop logs it as a warning rather than
        // an error.
        var company = TallyParser.ParseCompany(await PostAsync(TallyEnvelopes.Company(), ct))
                      ?? throw new XmlException("Tally returned no loaded company.");
        // A different company name throws away the marks and keys, so AlterIDs from one company
        // never filter another's records. The very first run, with no company yet, resets without
        // logging.
        if (cursor.Company != company.Name)
        {
            if (cursor.Company is not null)
                log.LogInformation("Tally company changed from {Old} to {New}; starting a fresh cursor.", cursor.Company, company.Name);
            cursor = SyncCursor.Empty with { Company = company.Name };
        }
        var first = !cursor.IsSeeded;
        var keys = new List<string>();
        var published = 0;

        var voucherHigh = cursor.VoucherAlterId;
        // Vouchers are exported only when the company's voucher AlterID has passed the cursor's
        // mark.
        if (company.VoucherAlterId > cursor.VoucherAlterId)
        {
            // The export includes AlterIDs equal to the mark, and the records are sorted ascending
            // so they are published in AlterID order.
            foreach (var v in TallyParser.ParseVouchers(await PostAsync(TallyEnvelopes.Vouchers(cursor.VoucherAlterId), ct))
                         .OrderBy(v => v.AlterId))
            {
                // The AlterID is part of the key, so an altered voucher gets a new AlterID and a
                // new key and is published again.
                var key = $"V|{v.Key}|{v.AlterId}";
                // Example: with a mark of 120 and V|k|120 in the recent keys, an export of 120,
                // 121 and 122 skips 120 and publishes 121 and 122. A record at 120 whose key is
                // not in the window is still published.
                if (Delivered(cursor, cursor.VoucherAlterId, v.AlterId, key)) continue;
                await PublishAsync("tally-voucher", VoucherData(v, company.Name), ct);
                keys.Add(key);
                published++;
                voucherHigh = Math.Max(voucherHigh, v.AlterId);
            }
            // Raised to the company's value even when the export returned nothing that high. If
            // the records stop at 125 and the company reports 127, the mark becomes 127.
            voucherHigh = Math.Max(voucherHigh, company.VoucherAlterId);
        }

        var masterHigh = cursor.MasterAlterId;
        // Masters are keyed off the company's AlterId, not its voucher AlterID.
        if (company.AlterId > cursor.MasterAlterId)
        {
            foreach (var (element, kind) in MasterKinds)
            {
                // One export per kind, and every kind starts from the same mark from before this
                // pass.
                var doc = await PostAsync(TallyEnvelopes.Masters(kind, cursor.MasterAlterId), ct);
                foreach (var m in TallyParser.ParseMasters(doc, element, kind).OrderBy(m => m.AlterId))
                {
                    // Falls back to the name when a master has no Guid. The AlterID keeps each
                    // alteration distinct.
                    var key = $"M|{m.Kind}|{(string.IsNullOrEmpty(m.Guid) ? m.Name : m.Guid)}|{m.AlterId}";
                    if (Delivered(cursor, cursor.MasterAlterId, m.AlterId, key)) continue;
                    await PublishAsync("tally-master", MasterData(m, company.Name), ct);
                    keys.Add(key);
                    published++;
                    masterHigh = Math.Max(masterHigh, m.AlterId);
                }
            }
            masterHigh = Math.Max(masterHigh, company.AlterId);
        }

        // Saved only after every publish of this pass has returned, as the eSSL cursor is.
        if (published == 0 && voucherHigh == cursor.VoucherAlterId && masterHigh == cursor.MasterAlterId)
            return cursor;
        // Reached only when something was published or a mark moved. An idle pass returns earlier
        // without writing the store. Only keys published in this pass are handed to WithKeys.
        var next = cursor.WithKeys(keys) with { VoucherAlterId = voucherHigh, MasterAlterId = masterHigh };
        // Saved before the log line and the return. If Save throws, the loop catches it and the
        // in-memory cursor stays at its old value.
        store.Save(next);
        log.LogInformation("Tally {Company}: {First}published {Count} record(s) (voucher AlterID {V}, master AlterID {M}).",
            company.Name, first ? "first sync, " : "", published, voucherHigh, masterHigh);
        return next;
    }

    /// <summary>Below the high-water mark a record was delivered; at it, only when its key is in the window.</summary>
    private static bool Delivered(SyncCursor cursor, long high, long alterId, string key) =>
        alterId < high || (alterId == high && cursor.RecentKeys.Contains(key));

    private async ValueTask PushAsync(DeviceEvent cmd, CancellationToken ct)
    {
        // Every answer carries "command", and it carries "commandId" only when the request gave
        // one, so a caller can match the answer to its request.
        var result = new Dictionary<string, object?> { ["command"] = "tally-push" };
        if (cmd.Data.TryGetValue("commandId", out var cid))
            result["commandId"] = cid;
        try
        {
            // "voucher" wins when both keys are present. SerializeToElement turns the plain
            // dictionary values back into JSON for the builder. If neither key is present, the
            // VoucherBuildException is caught below and answered with ok=false.
            var (id, body) = cmd.Data.GetValueOrDefault("voucher") is { } voucher
                ? ("Vouchers", VoucherBuilder.BuildVoucher(JsonSerializer.SerializeToElement(voucher)))
                : cmd.Data.GetValueOrDefault("ledger") is { } ledger
                    ? ("All Masters", VoucherBuilder.BuildLedger(JsonSerializer.SerializeToElement(ledger)))
                    : throw new VoucherBuildException("tally-push needs a \"voucher\" or a \"ledger\".");

            ImportResult import;
            // Waits for any running sync, so the import never overlaps a sync's requests.
            await _gate.WaitAsync(ct);
            try { import = TallyParser.ParseImportResult(await PostAsync(TallyEnvelopes.Import(id, body), ct)); }
            finally { _gate.Release(); }

            result["ok"] = import.Ok;
            result["created"] = import.Created;
            result["altered"] = import.Altered;
            result["deleted"] = import.Deleted;
            result["ignored"] = import.Ignored;
            result["errors"] = import.Errors;
            result["messages"] = import.Messages;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
                                   && ex is VoucherBuildException or HttpRequestException or XmlException or TaskCanceledException)
        {
            // Other exceptions, and any exception after cancellation, propagate out to the bus
            // publisher, and no result is published.
            result["ok"] = false;
            result["error"] = ex.Message;
        }
        _context!.Logger.LogInformation("tally-push -> ok={Ok} {Error}", result["ok"], result.GetValueOrDefault("error"));
        // Published on the same bus with Source "tally", after the gate has been released.
        await PublishAsync("tally-push-result", result, ct);
    }

    private async Task<XDocument> PostAsync(string envelope, CancellationToken ct)
    {
        // A non-success status throws HttpRequestException, and a body that is not XML throws
        // XmlException. The loop handles both as warnings.
        using var response = await Http.PostAsync(_url, new StringContent(envelope, Encoding.UTF8, "text/xml"), ct);
        response.EnsureSuccessStatusCode();
        return XDocument.Parse(await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Every event is stamped with the current UTC time and tagged with this plugin's Id as its
    /// source.
    /// </summary>
    private ValueTask PublishAsync(string type, Dictionary<string, object?> data, CancellationToken ct) =>
        _context!.Bus.PublishAsync(new DeviceEvent { Source = Id, Type = type, TimestampUtc = DateTimeOffset.UtcNow, Data = data! }, ct);

    /// <summary>
    /// The date becomes "yyyy-MM-dd", or null when the voucher has none. Ledger and inventory
    /// entries become lists of plain dictionaries.
    /// </summary>
    private static Dictionary<string, object?> VoucherData(TallyVoucher v, string company) => new()
    {
        ["company"] = company,
        ["guid"] = v.Guid,
        ["alterId"] = v.AlterId,
        ["masterId"] = v.MasterId,
        ["date"] = v.Date?.ToString("yyyy-MM-dd"),
        ["voucherType"] = v.VoucherType,
        ["voucherNumber"] = v.VoucherNumber,
        ["partyLedger"] = v.PartyLedger,
        ["narration"] = v.Narration,
        ["reference"] = v.Reference,
        ["isCancelled"] = v.IsCancelled,
        ["isOptional"] = v.IsOptional,
        ["amount"] = v.Amount,
        ["entries"] = v.Entries.Select(e => new Dictionary<string, object?>
        {
            ["ledger"] = e.Ledger, ["amount"] = e.Amount, ["isDeemedPositive"] = e.IsDeemedPositive,
        }).ToList(),
        ["inventory"] = v.Inventory.Select(i => new Dictionary<string, object?>
        {
            ["item"] = i.Item, ["quantity"] = i.Quantity, ["unit"] = i.Unit, ["rate"] = i.Rate,
            ["amount"] = i.Amount, ["godown"] = i.Godown, ["batch"] = i.Batch,
        }).ToList(),
    };

    /// <summary>
    /// Fields is passed through as the parser produced it.
    /// </summary>
    private static Dictionary<string, object?> MasterData(TallyMaster m, string company) => new()
    {
        ["company"] = company,
        ["kind"] = m.Kind,
        ["name"] = m.Name,
        ["alterId"] = m.AlterId,
        ["masterId"] = m.MasterId,
        ["guid"] = m.Guid,
        ["fields"] = m.Fields,
    };

    /// <summary>
    /// Removes the subscription first so that no new push starts. It then cancels the loop and
    /// waits for it, ignoring only cancellation.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        _pushSub?.Dispose();
        _pushSub = null;
        if (_cts is not null) await _cts.CancelAsync();
        if (_loop is not null)
        {
            try { await _loop; } catch (OperationCanceledException) { }
        }
        _context?.Logger.LogInformation("Tally plugin stopped.");
    }

    /// <summary>
    /// Neither cancels nor awaits the loop; StopAsync does that part.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _cts?.Dispose();
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }
}
