/*
 * Runs S7Plc against SimulatedPlc devices to test connecting: the connection and status events,
 * tracking of the RUN and STOP status, error reporting when no device answers, and automatic
 * reconnection across repeated outages. Each test uses its own IP, because SimulatedPlc refuses a
 * second device at an address already taken. Events are gathered in a ConcurrentQueue, and
 * outcomes that arrive later are awaited with Wait.UntilAsync.
 */
using System.Collections.Concurrent;
using S7.Net;

namespace SolleRa.S7.Tests;

public class ConnectionTests
{
    [Fact]
    public async Task ConnectRaisesEventsAndFollowsRunStatus()
    {
        using var device = new SimulatedPlc("127.0.0.20");
        using var plc = new S7Plc(new S7PlcConfig { Ip = "127.0.0.20" });
        var events = new ConcurrentQueue<string>();
        plc.BeforeConnecting += (_, _) => events.Enqueue("before");
        plc.AfterConnecting += (_, connected) => events.Enqueue($"after {connected}");
        plc.OnConnected += (_, _) => events.Enqueue("connected");
        plc.OnRunning += (_, _) => events.Enqueue("running");
        plc.OnStoped += (_, _) => events.Enqueue("stopped");
        plc.OnStatusChanged += (_, status) => events.Enqueue($"status {status}");

        await plc.ConnectAsync();
        Assert.Contains("connected", events);
        // IsRunning is awaited rather than asserted, because it is only set some time after
        // ConnectAsync returns.
        await Wait.UntilAsync(() => plc.IsRunning);

        // 0x04 is the STOP status byte, and the status event reports it as 4.
        device.Status = 0x04;
        await Wait.UntilAsync(() => events.Contains("status 4"));
        Assert.False(plc.IsRunning);
        string[] expected = ["before", "after True", "connected", "running", "stopped", "status 8", "status 4"];
        // Both sides are sorted, so the test checks only that each of these events happened, not
        // their order.
        Assert.Equal(expected.Order(), events.Order());

        await plc.DisconnectAsync();
        Assert.False(plc.IsConnected);
    }

    [Fact]
    public async Task ConnectWithoutPlcThrowsAndRaisesOnError()
    {
        using var plc = new S7Plc(new S7PlcConfig { Ip = "127.0.0.21" });
        Exception? error = null;
        plc.OnError += (_, e) => error = e;

        // xUnit's ThrowsAsync<Exception> requires exactly Exception, so ConnectAsync is expected
        // to throw a plain Exception. OnError, however, receives the PlcException that Open raises
        // when nothing answers at the IP.
        await Assert.ThrowsAsync<Exception>(() => plc.ConnectAsync());
        Assert.IsType<PlcException>(error);
        Assert.False(plc.IsConnected);
    }

    [Fact]
    public async Task AutoReconnectionReconnectsAfterEveryOutage()
    {
        using var device = new SimulatedPlc("127.0.0.22");
        using var plc = new S7Plc(new S7PlcConfig { Ip = "127.0.0.22" });
        var disconnects = 0;
        plc.OnDisconnected += (_, _) => Interlocked.Increment(ref disconnects);
        // Reconnection is turned on with a 50 ms TimeSpan before the first connect.
        plc.UseAutoReconnection(true, TimeSpan.FromMilliseconds(50));
        plc.Connect();

        // More outages than the ten reconnection attempts allowed in a row.
        for (var outage = 1; outage <= 12; outage++)
        {
            // SwitchOff bumps the device's session counter, so the connected Plc no longer counts
            // as open, and one OnDisconnected is expected per outage.
            device.SwitchOff();
            await Wait.UntilAsync(() => Volatile.Read(ref disconnects) == outage);
            Assert.False(plc.IsConnected);
            // SwitchOn accepts connections again. Reconnecting after all twelve outages shows that
            // each success resets the count of attempts.
            device.SwitchOn();
            await Wait.UntilAsync(() => plc.IsConnected);
        }
    }
}
