/*
 * Runs watches and the extension helpers against a simulated PLC. A watch reports each new value
 * once and stops at UnWatch, a heartbeat flips a bit and reports each state until disposed, and
 * ready status is set by key or by node.
 */
using System.Collections.Concurrent;
using SolleRa.S7.Extensions;

namespace SolleRa.S7.Tests;

public class WatchAndExtensionTests
{
    [Fact]
    public async Task WatchReportsEachChangeOnceUntilUnWatch()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.34");
        var plc = running.Plc;
        var node = S7PlcNode.CreateDBNode("count", "int", 1, "0");
        var seen = new ConcurrentQueue<object>();
        plc.Watch(node, seen.Enqueue);

        // The first report is the current value 0, before any write.
        await Wait.UntilAsync(() => seen.Count == 1);
        plc.WriteShort(1, "0", 5);
        await Wait.WatchPeriodsAsync(plc, 2);
        plc.WriteShort(1, "0", 6);
        await Wait.WatchPeriodsAsync(plc, 2);
        plc.UnWatch(node);
        plc.WriteShort(1, "0", 7);
        await Wait.WatchPeriodsAsync(plc, 2);

        // Each value appears once even though several periods pass, and 7 is absent after UnWatch.
        Assert.Equal([(short)0, (short)5, (short)6], seen);
    }

    [Fact]
    public async Task HeartbeatTogglesTheBitAndReportsItUntilDisposed()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.40");
        var plc = running.Plc;
        var reports = new ConcurrentQueue<(bool Reported, bool Bit)>();
        plc.UseHeartbeat(S7PlcNode.CreateDBNode("beat", "bool", 1, "0.0"),
            lit => reports.Enqueue((lit, plc.ReadBool(1, "0.0"))));

        await Wait.UntilAsync(() => reports.Any(r => r.Bit) && reports.Any(r => !r.Bit));
        // Each report must match the bit read at that moment.
        Assert.All(reports, r => Assert.Equal(r.Bit, r.Reported));

        plc.DisposeHeartbeat();
        // One period lets any tick already under way finish before counting.
        await Wait.WatchPeriodsAsync(plc, 1);
        var count = reports.Count;
        await Wait.WatchPeriodsAsync(plc, 6);
        Assert.Equal(count, reports.Count);
    }

    [Fact]
    public async Task SetReadyStatusByNodeAndByKey()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.41");
        var plc = running.Plc;
        var ready = S7PlcNode.CreateDBNode("Ready", "bool", 1, "1.4");
        plc.Config.AddNode(ready);

        // Lookup by key is case-insensitive, so Ready is found as ready, and with no value the bit
        // is set true.
        plc.SetReadyStatus("ready");
        Assert.True(plc.ReadBool(1, "1.4"));
        plc.SetReadyStatus(ready, false);
        Assert.False(plc.ReadBool(1, "1.4"));
    }
}
