using System.Globalization;
using System.Net.Sockets;
using ObteFen.Plugin.Essl.Zk;
using ObteFen.Plugin.SDK;
using Microsoft.Extensions.Logging;

namespace ObteFen.Plugin.Essl;

/// <summary>
/// eSSL / ZKTeco fingerprint attendance device connector, polling transport. Every
/// <c>PollSeconds</c> this plugin opens a TCP connection to the device (default port 4370),
/// performs the ZKTeco binary handshake, and drains the device's ring-buffered attendance
/// log: punch events flow in ObteFen -> up the WAN to AlriNo; fetch requests flow
/// AlriNo -> down the WAN -> ObteFen -> this plugin -> the device.
///
/// The cursor (<see cref="Cursor"/>, persisted by <see cref="CursorStore"/>) is a high-water
/// timestamp plus the set of records already emitted at that instant. On every poll the
/// plugin reads the device's full buffer and forwards whatever's strictly newer than the
/// cursor — so a WAN outage of any length loses nothing as long as the device kept logging
/// and still holds the buffer.
///
/// First run ever (no cursor) seeds the position at the newest buffered punch and emits
/// nothing, unless Plugins:essl:Backfill=true — a reinstalled ObteFen against a device with
/// years of stored logs would otherwise flood AlriNo with a year of "new" punches in one poll.
/// Seeding requires one successful read of a non-empty buffer — a first poll against an
/// unreachable device retries until it responds; the cursor never advances past unread records.
///
/// A punch is a single first-class event, not a status-signal pair — the device stores
/// punches, there's no pair concept. The embedded "state" (0=check-in, 1=check-out,
/// 2=break-out, 3=break-in, 4=OT-in, 5=OT-out) and "verify" (0=password, 1=fingerprint,
/// 2=card, 15=face) ride in the event Data, plus a decoded "direction" for convenience.
///
/// Commands handled on this instance's bus:
///   essl-fetch  { date? | fromDate + toDate, mode?("events"|"summary"), userId?, maxRecords? }
///               re-reads the device's attendance buffer and re-sends matching punches:
///               mode "events" (default) re-publishes each in-range punch as a `punch` event
///               (Data.resend=true, same shape as live punches — capped by maxRecords);
///               mode "summary" emits nothing and only reports counts (bufferCount, oldest and
///               newest records in the buffer, per-user punch counts).
/// </summary>
public sealed class EsslPlugin : IPlugin
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    private IPluginContext? _context;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private Options _options = null!;
    private IDisposable? _fetchSub;

    public string Id => "essl";

    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;
        var config = context.Configuration;

        var host = config.GetValueOrDefault("Host");
        // With no host, neither the fetch subscription nor the poll loop is started, and StopAsync
        // has nothing to cancel.
        if (string.IsNullOrWhiteSpace(host))
        {
            context.Logger.LogWarning("eSSL plugin: no Host configured; idling (no terminal bound).");
            return Task.CompletedTask;
        }

        // Any value that is missing or cannot be parsed falls back to its default. PollSeconds and
        // TimeoutSeconds must also be positive, or they take their defaults too.
        _options = new Options(
            Host: host.Trim(),
            Port: int.TryParse(config.GetValueOrDefault("Port"), out var p) ? p : 4370,
            Password: int.TryParse(config.GetValueOrDefault("Password"), out var pw) ? pw : 0,
            PollSeconds: int.TryParse(config.GetValueOrDefault("PollSeconds"), out var s) && s > 0 ? s : 30,
            Backfill: config.GetValueOrDefault("Backfill")?.Trim().ToLowerInvariant() is "true" or "1" or "yes",
            TimeoutSeconds: int.TryParse(config.GetValueOrDefault("TimeoutSeconds"), out var v) && v > 0 ? v : 10,
            DeviceId: config.GetValueOrDefault("DeviceId") is { Length: > 0 } id ? id.Trim() : host.Trim());

        _fetchSub = context.Bus.Subscribe("essl-fetch", FetchAsync);

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = PollLoopAsync(_options, _cts.Token);

        context.Logger.LogInformation(
            "eSSL plugin polling {Host}:{Port} every {Poll}s (backfill={Backfill}, deviceId={DeviceId}).",
            _options.Host, _options.Port, _options.PollSeconds, _options.Backfill, _options.DeviceId);
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------
    // Poll loop
    // ------------------------------------------------------------------

    private async Task PollLoopAsync(Options o, CancellationToken ct)
    {
        var log = _context!.Logger;
        var store = new CursorStore(Id, o.Host);
        var cursor = store.Load();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The gate lets only one device session run at a time. The fetch command also
                // calls PullAsync and takes the same gate, because a second connection
                // would run while the device is disabled.
                await _gate.WaitAsync(ct);
                try
                {
                    var punches = await PullAsync(o, ct);
                    cursor = await EmitNewAsync(punches, cursor, o, store, ct);
                }
                finally
                {
                    _gate.Release();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is ZkException or SocketException or IOException or OperationCanceledException)
            {
                // expected when the device is offline or rebooting — warn without a stack trace, retry next cycle
                log.LogWarning("eSSL {Host}:{Port} pull failed ({Msg}); retrying next cycle.",
                    o.Host, o.Port, ex.Message);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "eSSL {Host}:{Port} unexpected error; retrying next cycle.", o.Host, o.Port);
            }

            // The delay runs after both success and failure, so an offline device is retried at
            // most once every PollSeconds.
            try { await Task.Delay(TimeSpan.FromSeconds(o.PollSeconds), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One complete pull cycle: connect, disable the device, read the attendance
    /// buffer, re-enable, disconnect. The disable bounds the read to a stable snapshot so the
    /// buffer can't grow/roll mid-transfer and yield duplicate or shifted record indices.</summary>
    private async Task<IReadOnlyList<AttendanceRecord>> PullAsync(Options o, CancellationToken ct)
    {
        await using var client = new ZkClient(o.Host, o.Port, o.Password, _context!.Logger, o.TimeoutSeconds);
        await client.ConnectAsync(ct);
        try
        {
            await client.DisableAsync(ct);
            return await client.ReadAttendanceAsync(ct);
        }
        finally
        {
            // Re-enabling is attempted even when the read failed, so the terminal is not left
            // unable to take punches. A failure here is ignored so that ExitAsync still runs.
            try { await client.EnableAsync(ct); } catch { /* best effort */ }
            await client.ExitAsync(ct);
        }
    }

    /// <summary>Forward every punch strictly newer than the cursor, oldest first, then advance
    /// and persist the cursor. Returns the new cursor (or the old one unchanged).</summary>
    private async Task<Cursor> EmitNewAsync(IReadOnlyList<AttendanceRecord> punches, Cursor cursor,
        Options o, CursorStore store, CancellationToken ct)
    {
        var log = _context!.Logger;
        if (punches.Count == 0) return cursor;

        // Emission and cursor advance depend on time order. With unsorted input a later, older
        // record would be compared against a lastTime that has already moved past it, and it would
        // be dropped.
        var ordered = punches.OrderBy(r => r.Time).ToList();

        // Seeding happens only once a read returns at least one punch. An empty buffer returns
        // above with the cursor still null, so the next poll tries to seed again.
        if (cursor.LastTime is null && !o.Backfill)
        {
            // First run ever: don't flood AlriNo with the device's whole buffered history.
            // Start from the newest buffered punch; import history explicitly with Plugins:essl:Backfill=true if needed.
            var seeded = SeedFrom(ordered);
            store.Save(seeded);
            log.LogInformation(
                "eSSL {Host}: first run — seeded cursor at {Time}, skipping {Count} historical punch(es). " +
                "Set Plugins:essl:Backfill=true to import them.",
                o.Host, seeded.LastTime, ordered.Count);
            return seeded;
        }

        // With Backfill on and no cursor, MinValue lets every buffered punch through on the first
        // poll, oldest first.
        var lastTime = cursor.LastTime ?? DateTime.MinValue;
        var seen = cursor.SeenKeys;
        var emitted = 0;

        foreach (var r in ordered)
        {
            if (r.Time < lastTime) continue;                          // already delivered
            var key = KeyOf(r);
            // Records already delivered at the cursor second are skipped by key. Two punches by
            // the same user in the same second with equal state, verify and uid count as one.
            if (r.Time == lastTime && seen.Contains(key)) continue;   // same-second duplicate

            await _context.Bus.PublishAsync(PunchEvent(r, o, resend: false), ct);
            emitted++;

            if (r.Time > lastTime)
            {
                lastTime = r.Time;
                // A newer second starts a new seen set, so the cursor keeps only the keys at its
                // own high-water instant. This keeps the saved cursor small however long the
                // history is.
                seen = [key];
            }
            else
            {
                seen.Add(key);
            }
        }

        // The cursor is saved only after every publish in this pass has returned. If a publish
        // throws part-way, nothing is saved, and the next poll re-sends the punches from this pass
        // that had already gone out.
        if (emitted > 0)
        {
            cursor = new Cursor(lastTime, seen);
            store.Save(cursor);
            log.LogInformation("eSSL {Host}: forwarded {Count} new punch(es) (cursor now {Time}).",
                o.Host, emitted, lastTime);
        }

        return cursor;
    }

    private DeviceEvent PunchEvent(AttendanceRecord r, Options o, bool resend) => new()
    {
        Source = Id,
        Type = "punch",
        TimestampUtc = DateTimeOffset.UtcNow,
        Data = new Dictionary<string, object?>
        {
            ["userId"] = r.UserId,
            ["punchTime"] = r.Time.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["verify"] = r.Verify,
            ["verifyMode"] = VerifyName(r.Verify),
            ["state"] = r.State,
            ["direction"] = StateName(r.State),
            ["deviceId"] = o.DeviceId,
            ["deviceHost"] = o.Host,
            ["uid"] = r.Uid,
            ["resend"] = resend
        }
    };

    /// <summary>Skip-history seed: cursor points at the newest buffered record and treats every
    /// record at that exact instant as already delivered, so the next new punch still flows
    /// through without replaying the backlog.</summary>
    private static Cursor SeedFrom(List<AttendanceRecord> ordered)
    {
        // The list is ordered by time, so the last element carries the maximum time.
        var max = ordered[^1].Time;
        var seen = ordered.Where(r => r.Time == max).Select(KeyOf).ToHashSet();
        return new Cursor(max, seen);
    }

    /// <summary>
    /// Time is not part of the key, because the key is only compared among records that share the
    /// cursor second.
    /// </summary>
    private static string KeyOf(AttendanceRecord r) => $"{r.UserId}|{r.State}|{r.Verify}|{r.Uid}";

    private static string StateName(int state) => state switch
    {
        0 => "check-in",
        1 => "check-out",
        2 => "break-out",
        3 => "break-in",
        4 => "overtime-in",
        5 => "overtime-out",
        _ => "unknown"
    };

    private static string VerifyName(int verify) => verify switch
    {
        0 => "password",
        1 => "fingerprint",
        2 => "card",
        15 => "face",
        _ => "other"
    };

    // ------------------------------------------------------------------
    // essl-fetch command
    // ------------------------------------------------------------------

    private async Task RunFetchAsync(DeviceEvent cmd, Options o, string mode, DateTime from, DateTime to,
        Dictionary<string, object?> result, CancellationToken ct)
    {
        var punches = await PullAsync(o, ct);
        var userFilter = Text(cmd, "userId");
        var matched = punches
            .Where(r => r.Time >= from && r.Time <= to)
            .Where(r => userFilter is null || userFilter.Length == 0 || r.UserId == userFilter)
            .OrderBy(r => r.Time)
            .ToList();

        result["bufferCount"] = punches.Count;
        result["bufferOldest"] = punches.Count > 0 ? punches.Min(r => r.Time).ToString("yyyy-MM-ddTHH:mm:ss") : null;
        result["bufferNewest"] = punches.Count > 0 ? punches.Max(r => r.Time).ToString("yyyy-MM-ddTHH:mm:ss") : null;
        result["punchCount"] = matched.Count;
        result["userCount"] = matched.Select(r => r.UserId).Distinct().Count();
        result["firstPunch"] = matched.Count > 0 ? matched[0].Time.ToString("yyyy-MM-ddTHH:mm:ss") : null;
        result["lastPunch"] = matched.Count > 0 ? matched[^1].Time.ToString("yyyy-MM-ddTHH:mm:ss") : null;
        if (userFilter is { Length: > 0 })
            result["userId"] = userFilter;

        if (mode == "summary")
        {
            result["perUser"] = matched.GroupBy(r => r.UserId)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => (object?)g.Count());
            result["ok"] = true;
            _context!.Logger.LogInformation(
                "eSSL fetch summary {From:yyyy-MM-dd} → {To:yyyy-MM-dd}: {Count} punch(es), {Users} user(s).",
                from, to, matched.Count, result["userCount"]);
            return;
        }

        const int defaultMax = 5000;
        // Zero, negative or unreadable values fall back to 5000. For example, 300 matches with
        // maxRecords 100 give emitted=100 and truncated=true.
        var max = Int(cmd, "maxRecords") is > 0 and var m ? m : defaultMax;
        // Re-sent punches never touch the cursor, so a resend cannot move live forwarding forward
        // or back.
        var batch = matched.Take(max).ToList();
        foreach (var r in batch)
            await _context!.Bus.PublishAsync(PunchEvent(r, o, resend: true), ct);

        result["emitted"] = batch.Count;
        result["truncated"] = matched.Count > batch.Count;
        result["ok"] = true;
        _context!.Logger.LogInformation(
            "eSSL fetch re-sent {Count} punch(es) for {From:yyyy-MM-dd} → {To:yyyy-MM-dd}{Truncated} (cursor unchanged).",
            batch.Count, from, to, matched.Count > batch.Count ? $" of {matched.Count}, capped at {max}" : "");
    }

    /// <summary>
    /// The <c>essl-fetch</c> handler: resolves the range and mode, runs the fetch under the gate the
    /// poll loop takes, and answers with one <c>essl-fetch-result</c> event. A terminal that cannot be
    /// reached gives ok=false with its message rather than throwing out of the bus handler.
    /// </summary>
    private async ValueTask FetchAsync(DeviceEvent cmd, CancellationToken ct)
    {
        var result = new Dictionary<string, object?> { ["command"] = "essl-fetch" };
        if (cmd.Data.TryGetValue("commandId", out var cid))
            result["commandId"] = cid;
        var mode = (Text(cmd, "mode") ?? "events").Trim().ToLowerInvariant();
        result["mode"] = mode;

        var (from, to, error) = ResolveRange(cmd);
        if (error is null && mode is not ("events" or "summary"))
            error = "Unknown mode '" + mode + "' — use \"events\" or \"summary\".";
        if (error is null)
        {
            result["fromDate"] = from!.Value.ToString("yyyy-MM-ddTHH:mm:ss");
            result["toDate"] = to!.Value.ToString("yyyy-MM-ddTHH:mm:ss");
            await _gate.WaitAsync(ct);
            try
            {
                await RunFetchAsync(cmd, _options, mode, from.Value, to.Value, result, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                error = ex.Message;
            }
            finally
            {
                _gate.Release();
            }
        }
        if (error is not null)
        {
            result["ok"] = false;
            result["error"] = error;
            _context!.Logger.LogWarning("eSSL fetch failed: {Error}", error);
        }

        await _context!.Bus.PublishAsync(new DeviceEvent
        {
            Source = Id,
            Type = "essl-fetch-result",
            TimestampUtc = DateTimeOffset.UtcNow,
            Data = result!
        }, ct);
    }

    private static (DateTime? From, DateTime? To, string? Error) ResolveRange(DeviceEvent cmd)
    {
        var date = Text(cmd, "date");
        if (date is { Length: > 0 })
        {
            if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return (null, null, "Could not read date '" + date + "' — use yyyy-MM-dd.");
            // A single date covers the whole day up to its last tick. For example, 2024-03-05
            // gives 2024-03-05 00:00:00 through 2024-03-05 23:59:59.9999999.
            return (d.Date, d.Date.AddDays(1).AddTicks(-1), null);
        }

        var fromText = Text(cmd, "fromDate");
        var toText = Text(cmd, "toDate");
        if (fromText is not { Length: > 0 })
            return (null, null, "essl-fetch needs \"date\", or \"fromDate\" and \"toDate\" (yyyy-MM-dd).");
        if (!DateTime.TryParse(fromText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var from))
            return (null, null, "Could not read fromDate '" + fromText + "' — use yyyy-MM-dd.");

        // With no toDate given, the range ends at the end of fromDate's day.
        DateTime to = from.Date.AddDays(1).AddTicks(-1);
        if (toText is { Length: > 0 })
        {
            if (!DateTime.TryParse(toText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedTo))
                return (null, null, "Could not read toDate '" + toText + "' — use yyyy-MM-dd.");
            // A toDate written with no time of day is widened to the end of that day. A toDate
            // with an explicit time is used exactly as given.
            to = parsedTo.TimeOfDay == TimeSpan.Zero ? parsedTo.Date.AddDays(1).AddTicks(-1) : parsedTo;
        }

        // From is truncated to midnight only after the comparison with to. A fromDate with a time
        // later than toDate on the same day is therefore rejected.
        return from > to ? (null, null, "fromDate is after toDate.") : (from.Date, to, null);
    }

    private static string? Text(DeviceEvent e, string key) =>
        e.Data.GetValueOrDefault(key) switch { string s when s.Length > 0 => s, null => null, var o => o.ToString() };

    private static int? Int(DeviceEvent e, string key) =>
        e.Data.GetValueOrDefault(key) switch
        {
            long l => (int)l,
            int i => i,
            string s when int.TryParse(s, out var n) => n,
            _ => null
        };

    // ------------------------------------------------------------------

    public async Task StopAsync(CancellationToken ct)
    {
        // The subscription is dropped first, so no new fetch can start while the loop is shutting
        // down.
        _fetchSub?.Dispose();
        _fetchSub = null;

        // Cancelling ends the linked token, which stops the loop at its gate wait, its pull or its
        // delay. Awaiting the loop makes sure no session is still running when DisposeAsync frees
        // the gate.
        if (_cts is not null) await _cts.CancelAsync();
        if (_loop is not null)
        {
            try { await _loop; } catch (OperationCanceledException) { }
        }
        _context?.Logger.LogInformation("eSSL plugin stopped.");
    }

    public ValueTask DisposeAsync()
    {
        _cts?.Dispose();
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Resolved, immutable polling parameters for one instance.</summary>
    private sealed record Options(string Host, int Port, int Password, int PollSeconds, bool Backfill,
        int TimeoutSeconds, string DeviceId);
}
