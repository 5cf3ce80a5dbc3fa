using System.Collections.Concurrent;
using S7.Net;

namespace SolleRa.S7.Tests;

internal static class Wait
{
    /// <summary>
    /// Polls the condition until it holds; fails after a few seconds.
    /// </summary>
    public static async Task UntilAsync(Func<bool> condition, int seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// A stand-in at ip with data blocks 1 and 2 of 512 bytes, and an S7Plc connected to it and running.
    /// </summary>
    public static async Task<RunningPlc> RunningPlcAsync(string ip)
    {
        var device = new SimulatedPlc(ip).AddDataBlock(1, 512).AddDataBlock(2, 512);
        var plc = new S7Plc(new S7PlcConfig { Ip = ip, Name = ip });
        await plc.ConnectAsync();
        await UntilAsync(() => plc.IsRunning);
        return new RunningPlc(device, plc);
    }

    /// <summary>
    /// Lets at least the given number of 100 ms watch periods pass: a counter at DB2.DBW510, watched
    /// on plc, must be seen at each new value.
    /// </summary>
    public static async Task WatchPeriodsAsync(S7Plc plc, int periods)
    {
        var clock = S7PlcNode.CreateDBNode("clock", "int", 2, "510");
        var seen = new ConcurrentQueue<object>();
        plc.Watch(clock, seen.Enqueue);
        for (short tick = 1; tick <= periods + 1; tick++)
        {
            plc.WriteShort(2, "510", tick);
            var expected = tick;
            await UntilAsync(() => seen.Contains(expected));
        }
        plc.UnWatch(clock);
    }
}

internal sealed record RunningPlc(SimulatedPlc Device, S7Plc Plc) : IDisposable
{
    public void Dispose()
    {
        Plc.Dispose();
        Device.Dispose();
    }
}
