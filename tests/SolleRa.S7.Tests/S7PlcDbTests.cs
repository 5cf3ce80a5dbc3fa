/*
 * Exercises S7PlcDb, a view of one data block over a connected S7Plc, against a simulated device.
 * Typed values, strings, batch nodes and structs are written and read back, and some are checked
 * against raw bytes. Watches are shown to report values until removed and to keep going after a
 * failed read.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Text;

namespace SolleRa.S7.Tests;

public class S7PlcDbTests
{
    /// <summary>
    /// Field order matches the layout ReadStruct is checked against below: both bools share byte
    /// 64, Speed sits at 66 and Current at 68.
    /// </summary>
    public class Motor
    {
        public bool Running;
        public bool Fault;
        public short Speed;
        public float Current;
    }

    [Fact]
    public async Task TypedReadsWritesStringsBatchesAndStructs()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.50");
        var plc = running.Plc;
        var db = new S7PlcDb(plc, 1);
        var date = new DateTime(2026, 12, 14, 8, 30, 15, 250);

        Assert.True(db.WriteValue("0", 1234));
        Assert.Equal(1234, await db.ReadValueAsync<int>("0"));
        db.WriteShort("4", -5);
        Assert.Equal((short)-5, db.ReadValue<short>("4", null));

        db.WriteDouble("8", 9.875);
        Assert.Equal(9.875, db.ReadDouble("8"));
        Assert.Equal(9.875, db.ReadBatchNode(new S7PlcNode { Db = 1, Offset = "8", Type = "lreal", Items = ["total"] })["total"]);
        Assert.True(db.WriteDateTime("16", date));
        Assert.Equal(date, db.ReadDateTime("16"));
        // Reading the raw bytes after the value written at 16 pins its stored layout, not only the
        // round trip.
        Assert.Equal(new byte[] { 2, 8, 30, 15, 0x0E, 0xE6, 0xB2, 0x80 },
            plc.ReadRawBytes(new S7PlcNode { Db = 1, StartAddress = 20, EndAddress = 27 }));

        // GB2312 is not available on .NET without the code-pages provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var text = Encoding.GetEncoding("GB2312").GetBytes("ab中文");
        // S7 string layout: a max length byte, an actual length byte, then the encoded bytes.
        plc.WriteRawBytes(1, 40, [20, (byte)text.Length, .. text]);
        Assert.Equal("ab中文", db.ReadStringGBK("40.0"));

        plc.WriteBool(1, "64.1", true);
        plc.WriteShort(1, "66", -3);
        plc.WriteFloat(1, "68", 1.5f);
        var motor = db.ReadStruct<Motor>(64)!;
        Assert.Equal((false, true, (short)-3, 1.5f), (motor.Running, motor.Fault, motor.Speed, motor.Current));
        // Only bit 1 of byte 64 was set, so the first three bits come back as false, true, false.
        Assert.Equal(new BitArray(new[] { false, true, false }), db.ReadContinuousBytes(1, 64, 3));
    }

    [Fact]
    public async Task WatchNodeUntilUnWatch()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.51");
        var plc = running.Plc;
        var db = new S7PlcDb(plc, 1);
        var node = S7PlcNode.CreateDBNode("count", "int", 1, "4");
        var seen = new ConcurrentQueue<object>();
        WatchModel.WatchCallbackDelegate<object> callback = seen.Enqueue;

        var code = S7PlcNode.CreateDBNode("code", "char[]", 1, "8");
        // Limits the read to four characters, so the six bytes written come back as ABCD.
        code.BitLength = 4;

        db.Watch(node, callback);
        db.Watch(code, callback);
        plc.WriteShort(1, "4", 5);
        plc.WriteRawBytes(1, 8, "ABCDEF"u8.ToArray());
        await Wait.UntilAsync(() => seen.Contains((short)5) && seen.Contains("ABCD"));
        // Only the count node is removed; the code watch stays on the same callback.
        db.UnWatch(node, callback);
        plc.WriteShort(1, "4", 6);
        // Two full periods pass, so a missing 6 means the watch stopped rather than that it had no
        // time to report.
        await Wait.WatchPeriodsAsync(plc, 2);

        Assert.DoesNotContain((short)6, seen);

        // A read that fails (DB3 does not exist yet) delivers null once; the watch goes on.
        var label = S7PlcNode.CreateDBNode("label", "string", 3, "0");
        label.BitLength = 10;
        new S7PlcDb(plc, 3).Watch(label, callback);
        await Wait.UntilAsync(() => seen.Contains(null));
        running.Device.AddDataBlock(3, 32);
        Assert.True(plc.WriteString(3, 0, "ok", 10));
        await Wait.UntilAsync(() => seen.Contains("ok"));
    }
}
