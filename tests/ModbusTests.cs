/*
 * Polls a ModbusPlc over TCP once a second. It checks that holding registers and coils arrive as
 * register events, and that a read past the PLC's range is logged and retried without publishing.
 */
using Microsoft.Extensions.Logging;
using ObteFen.StandIns;

namespace ObteFen.Plugins.Tests;

public class ModbusTests
{
    /// <summary>
    /// Adds the connection and poll settings to the caller's dictionary in place before starting
    /// the plugin.
    /// </summary>
    private static Task<Harness> StartAsync(ModbusPlc plc, Dictionary<string, string> config)
    {
        config["Host"] = "127.0.0.1";
        config["Port"] = plc.Port.ToString();
        config["PollSeconds"] = "1";
        return Harness.StartAsync("modbus", "Modbus", "ModbusPlugin", config);
    }

    [Fact]
    public async Task Holding_registers_arrive_as_a_register_event_and_coils_as_booleans()
    {
        // With Start 1 and Count 3, the read skips the first holding value: [200, 300, 400].
        using var plc = new ModbusPlc { Holding = [100, 200, 300, 400, 500], Coils = [true, false, true] };
        await using (var h = await StartAsync(plc, new() { ["Start"] = "1", ["Count"] = "3" }))
        {
            await Harness.Until(() => h.Of("register").Count >= 1);
            var read = h.Of("register")[0].Data;
            Assert.Equal("holding", read["kind"]);
            Assert.Equal((ushort)1, read["start"]);
            Assert.Equal(new object[] { (ushort)200, (ushort)300, (ushort)400 }, read["values"]);
        }

        // No Start is given here, and the expected values are the first three coils.
        await using var coils = await StartAsync(plc, new() { ["Kind"] = "coil", ["Count"] = "3" });
        await Harness.Until(() => coils.Of("register").Count >= 1);
        Assert.Equal(new object[] { true, false, true }, coils.Of("register")[0].Data["values"]);
    }

    [Fact]
    public async Task A_read_outside_the_PLC_is_logged_and_retried_until_stopped()
    {
        using var plc = new ModbusPlc { Input = [1, 2] };
        // Asks for 4 input registers where the PLC holds 2. It is not disposed with using, so the
        // stopped log can be checked after DisposeAsync.
        var h = await StartAsync(plc, new() { ["Kind"] = "input", ["Count"] = "4" });
        // Two warnings, not one, show that the failing read is retried on a later poll.
        await Harness.Until(() => h.Logs.Lines.Count(l => l.Level == LogLevel.Warning && l.Message.Contains("Slave exception")) >= 2, 20);
        await h.DisposeAsync();
        Assert.True(h.Logs.Has(LogLevel.Information, "Modbus plugin stopped."));
        Assert.Empty(h.Of("register"));
    }
}
