/*
 * Syncs from a TallyServer that serves XML files from a folder, polling once a second. The first
 * sync must publish every voucher and master. Later polls must publish only the voucher whose
 * ALTERID was raised in the files. The second test sends tally-push commands on the bus, and the
 * plugin answers with a tally-push-result carrying the same commandId.
 */
using ObteFen.Plugin.SDK;
using ObteFen.StandIns;

namespace ObteFen.Plugins.Tests;

public class TallyTests
{
    /// <summary>The stand-in serving a scratch copy of its sample files (company, vouchers, masters).</summary>
    private static (TallyServer, string) Tally()
    {
        // Each call gets its own scratch copy, so edits to the files in one test never reach the
        // sample files or another test.
        var folder = Directory.CreateTempSubdirectory("tally").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "tally")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        return (new TallyServer(folder), folder);
    }

    private static Task<Harness> StartAsync(int port) =>
        Harness.StartAsync("tally", "Tally", "TallyPlugin", new() { ["Host"] = "127.0.0.1", ["Port"] = port.ToString(), ["PollSeconds"] = "1" });

    [Fact]
    public async Task First_sync_publishes_everything_then_only_what_was_altered()
    {
        var (tally, folder) = Tally();
        // The discard using still disposes the server at the end of the test.
        using var _ = tally;
        await using var h = await StartAsync(tally.Port);

        // Two masters, Ledger then StockItem, along with two vouchers, S-001 then R-001, make up
        // the full first sync.
        await Harness.Until(() => h.Of("tally-master").Count == 2);
        var vouchers = h.Of("tally-voucher");
        Assert.Equal(["S-001", "R-001"], vouchers.Select(v => v.Data["voucherNumber"]));
        var sale = vouchers[0].Data;
        Assert.Equal("Acme Traders", sale["company"]);
        Assert.Equal(1180.00m, sale["amount"]);
        // Entries and inventory arrive as lists of dictionaries that hold ledger and item lines in
        // file order.
        var entries = (List<Dictionary<string, object?>>)sale["entries"];
        Assert.Equal(["Customer A", "Sales", "IGST"], entries.Select(e => e["ledger"]));
        var line = Assert.Single((List<Dictionary<string, object?>>)sale["inventory"]);
        Assert.Equal("Widget", line["item"]);
        Assert.Equal(2m, line["quantity"]);
        Assert.Equal(["Ledger", "StockItem"], h.Of("tally-master").Select(m => m.Data["kind"]));
        Assert.Equal(18m, ((IReadOnlyDictionary<string, object>)h.Of("tally-master")[1].Data["fields"])["gstRate"]);

        // About two polls at PollSeconds 1 with no file changes; the total must stay at the 2
        // vouchers plus 2 masters.
        await Task.Delay(2500); // polls with nothing changed
        Assert.Equal(4, h.Events.Count);

        // Raising one voucher's ALTERID from 41 to 43, and the company file's ALTVOUCHERID to
        // match, is what the next poll should pick up.
        File.WriteAllText(Path.Combine(folder, "vouchers.xml"),
            File.ReadAllText(Path.Combine(folder, "vouchers.xml")).Replace("<ALTERID>41</ALTERID>", "<ALTERID>43</ALTERID>"));
        File.WriteAllText(Path.Combine(folder, "company.xml"),
            File.ReadAllText(Path.Combine(folder, "company.xml")).Replace("<ALTVOUCHERID>42", "<ALTVOUCHERID>43"));
        await Harness.Until(() => h.Of("tally-voucher").Count == 3);
        await Task.Delay(1500);
        // Five events in total: only the altered voucher is republished, with no masters and no
        // repeat of the other voucher.
        Assert.Equal(5, h.Events.Count);
        Assert.Equal(43L, h.Of("tally-voucher")[2].Data["alterId"]);
    }

    /// <summary>
    /// Asserts exactly one result with the echoed commandId right after PublishAsync returns. That
    /// needs the result already recorded by then, and callers must clear Events between pushes.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, object>> PushAsync(Harness h, Dictionary<string, object> voucher)
    {
        await h.Bus.PublishAsync(new DeviceEvent
        {
            Source = "host", Type = "tally-push", Data = new Dictionary<string, object> { ["commandId"] = "p1", ["voucher"] = voucher },
        });
        var result = Assert.Single(h.Of("tally-push-result")).Data;
        Assert.Equal("p1", result["commandId"]);
        return result;
    }

    [Fact]
    public async Task Push_imports_a_valid_voucher_and_refuses_one_without_voucherType()
    {
        var (tally, _) = Tally();
        using var server = tally;
        await using var h = await StartAsync(tally.Port);
        // The two entry amounts, -590 and 590, sum to zero.
        var entries = new List<object>
        {
            new Dictionary<string, object> { ["ledger"] = "Customer A", ["amount"] = -590L },
            new Dictionary<string, object> { ["ledger"] = "Sales", ["amount"] = 590L },
        };

        var created = await PushAsync(h, new() { ["voucherType"] = "Sales", ["date"] = "2026-03-07", ["entries"] = entries });
        Assert.Equal(true, created["ok"]);
        Assert.Equal(1, created["created"]);

        // Cleared so the second push's Single sees only its own result.
        h.Events.Clear();
        var refused = await PushAsync(h, new() { ["date"] = "2026-03-07", ["entries"] = entries });
        Assert.Equal(false, refused["ok"]);
        Assert.Equal("voucherType is required (e.g. \"Sales\", \"Payment\").", refused["error"]);
    }
}
