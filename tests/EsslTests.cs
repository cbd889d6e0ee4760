using ObteFen.Example;
using ObteFen.Plugin.SDK;
using ObteFen.StandIns;

namespace ObteFen.Plugins.Tests;

public class EsslTests
{
    private static readonly DateTime Day = new(2026, 3, 5);

    // Every test starts unseeded: the cursor file is per host, and all of them use 127.0.0.1.
    public EsslTests()
    {
        // xUnit makes a new instance for each test, so this deletion runs before every one.
        var cursor = Path.Combine(PluginEntry.DataDir, "essl", "127.0.0.1.cursor.json");
        if (File.Exists(cursor)) File.Delete(cursor);
    }

    /// <summary>
    /// PollSeconds 1 keeps polls a second apart, which the 2500 ms waits count on for two more
    /// polls; Password is the terminal's comm key, 0 for none.
    /// </summary>
    private static Task<Harness> StartAsync(int port, bool backfill = false, int password = 0) =>
        Harness.StartAsync("essl", "Essl", "EsslPlugin", new()
        {
            ["Host"] = "127.0.0.1", ["Port"] = port.ToString(), ["PollSeconds"] = "1", ["Backfill"] = backfill.ToString(),
            ["Password"] = password.ToString(),
        });

    /// <summary>
    /// Four punches: 101, 102 and 101 again on the 5th at 09:00, 09:30 and 17:00, then 103 on the
    /// 6th; the fetch and summary tests count on this layout.
    /// </summary>
    private static ZkTerminal Terminal()
    {
        var zk = new ZkTerminal();
        zk.Add("101", Day.AddHours(9), verify: 1, state: 0);
        zk.Add("102", Day.AddHours(9.5), verify: 15, state: 0);
        zk.Add("101", Day.AddHours(17), verify: 1, state: 1);
        zk.Add("103", Day.AddDays(1).AddHours(8));
        return zk;
    }

    [Fact]
    public async Task First_poll_seeds_then_a_new_punch_is_emitted_once_and_not_again_after_a_restart()
    {
        using var zk = Terminal();
        await using (var h = await StartAsync(zk.Port))
        {
            await Harness.Until(() => h.Logs.Has(Microsoft.Extensions.Logging.LogLevel.Information, "seeded cursor"));
            // Added after seeding, so it is the only new punch; its state 1 and verify 2 come out
            // below as check-out and card.
            zk.Add("104", Day.AddDays(1).AddHours(9), verify: 2, state: 1);
            await Harness.Until(() => h.Of("punch").Count == 1);
            await Task.Delay(2500); // two more polls
            var punch = Assert.Single(h.Of("punch")).Data;
            Assert.Equal("104", punch["userId"]);
            Assert.Equal("2026-03-06T09:00:00", punch["punchTime"]);
            Assert.Equal("check-out", punch["direction"]);
            Assert.Equal("card", punch["verifyMode"]);
            Assert.Equal(false, punch["resend"]);
        }

        // A new plugin on the same terminal, whose buffer still holds punch 104, must emit nothing
        // within two polls.
        await using var again = await StartAsync(zk.Port);
        await Task.Delay(2500);
        Assert.Empty(again.Of("punch"));
    }

    [Fact]
    public async Task Backfill_emits_the_whole_buffer_oldest_first()
    {
        using var zk = Terminal();
        await using var h = await StartAsync(zk.Port, backfill: true);
        await Harness.Until(() => h.Of("punch").Count == 4);
        Assert.Equal(["101", "102", "101", "103"], h.Of("punch").Select(e => e.Data["userId"]));
    }

    [Fact]
    public async Task A_terminal_with_a_comm_key_and_five_16_byte_records_gives_all_five_punches()
    {
        // 5 x 16 bytes is also 2 x 40 bytes: only the record count tells them apart.
        using var zk = new ZkTerminal(commKey: 123456, recordSize: 16);
        // Users 201 to 205 punch hourly from 08:00, so the fifth is at 12:00, with states 0, 1, 0,
        // 1, 0 read as alternating check-in and check-out.
        for (var i = 0; i < 5; i++)
            zk.Add($"{201 + i}", Day.AddHours(8 + i), state: i % 2);
        await using var h = await StartAsync(zk.Port, backfill: true, password: 123456);

        await Harness.Until(() => h.Of("punch").Count == 5);
        Assert.Equal(["201", "202", "203", "204", "205"], h.Of("punch").Select(e => e.Data["userId"]));
        Assert.Equal(["check-in", "check-out", "check-in", "check-out", "check-in"], h.Of("punch").Select(e => e.Data["direction"]));
        Assert.Equal("2026-03-05T12:00:00", h.Of("punch")[4].Data["punchTime"]);
    }

    /// <summary>
    /// Tags the request with commandId c1; Assert.Single expects its one result to be present as
    /// soon as PublishAsync returns, with no waiting.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, object>> FetchAsync(Harness h, Dictionary<string, object> data)
    {
        data["commandId"] = "c1";
        await h.Bus.PublishAsync(new DeviceEvent { Source = "host", Type = "essl-fetch", Data = data });
        var result = Assert.Single(h.Of("essl-fetch-result")).Data;
        Assert.Equal("c1", result["commandId"]);
        return result;
    }

    [Fact]
    public async Task Fetch_events_resends_in_range_punches_capped_by_maxRecords()
    {
        using var zk = Terminal();
        await using var h = await StartAsync(zk.Port);
        // Three punches fall on the 5th (09:00, 09:30, 17:00); the cap of 2 sends the first two as
        // resends and sets truncated.
        var result = await FetchAsync(h, new() { ["date"] = "2026-03-05", ["maxRecords"] = 2L });

        Assert.Equal(true, result["ok"]);
        Assert.Equal(2, result["emitted"]);
        Assert.Equal(true, result["truncated"]);
        Assert.Equal(["2026-03-05T09:00:00", "2026-03-05T09:30:00"], h.Of("punch").Select(e => e.Data["punchTime"]));
        Assert.All(h.Of("punch"), p => Assert.Equal(true, p.Data["resend"]));
    }

    [Fact]
    public async Task Fetch_summary_counts_per_user_and_emits_no_punch()
    {
        using var zk = Terminal();
        await using var h = await StartAsync(zk.Port);
        // From the 1st to the 5th takes the 5th's three punches (101 twice, 102 once) and leaves
        // out 103 on the 6th, while bufferCount counts all four held.
        var result = await FetchAsync(h, new() { ["fromDate"] = "2026-03-01", ["toDate"] = "2026-03-05", ["mode"] = "summary" });

        Assert.Equal(true, result["ok"]);
        Assert.Equal(4, result["bufferCount"]);
        var perUser = (IDictionary<string, object?>)result["perUser"];
        Assert.Equal(2, perUser["101"]);
        Assert.Equal(1, perUser["102"]);
        Assert.Empty(h.Of("punch"));
    }

    [Fact]
    public async Task Fetch_errors_answer_ok_false_with_the_reason()
    {
        using var zk = Terminal();
        await using (var h = await StartAsync(zk.Port))
        {
            var result = await FetchAsync(h, new() { ["date"] = "fifth of March" });
            Assert.Equal(false, result["ok"]);
            Assert.Equal("Could not read date 'fifth of March' — use yyyy-MM-dd.", result["error"]);
        }

        // FreePort gives a port with no listener, so the connection is refused and the error
        // carries that word.
        await using var offline = await StartAsync(TcpStandIn.FreePort());
        var failed = await FetchAsync(offline, new() { ["date"] = "2026-03-05" });
        Assert.Equal(false, failed["ok"]);
        Assert.Contains("refused", (string)failed["error"], StringComparison.OrdinalIgnoreCase);
    }
}
