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
    public static async Task<(SimulatedPlc Device, S7Plc Plc)> RunningPlcAsync(string ip)
    {
        var device = new SimulatedPlc(ip).AddDataBlock(1, 512).AddDataBlock(2, 512);
        var plc = new S7Plc(new S7PlcConfig { Ip = ip, Name = ip });
        await plc.ConnectAsync();
        await UntilAsync(() => plc.IsRunning);
        return (device, plc);
    }
}
