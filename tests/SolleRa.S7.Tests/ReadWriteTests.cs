/*
 * Tests S7Plc's typed read and write helpers on a running PLC. Each S7 type written by its helper
 * must read back through ReadValue, given the matching type name, in the expected CLR type. Raw
 * bytes are checked for the big-endian layout held in the block. Once the PLC reports STOP, reads
 * give default values. A second test reads a 450-byte range and checks how a reversed range and an
 * oversized write are reported.
 */
namespace SolleRa.S7.Tests;

public class ReadWriteTests
{
    [Fact]
    public async Task TypedValuesRoundTripThroughReadValue()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.10");
        // Deconstructing also yields the device, whose Status is switched to STOP further down.
        var (device, plc) = running;
        var date = new DateTime(2026, 12, 14, 8, 30, 15, 250);
        Assert.True(plc.WriteBool(1, "0.3", true));
        plc.WriteShort(1, "2", -1234);
        plc.WriteUInt(1, "4", 7);
        plc.WriteDInt(1, "6", -123456);
        plc.WriteUDInt(1, "10", 4_000_000_000);
        plc.WriteFloat(1, "14", 2.5f);
        plc.WriteDouble(1, "18", 9.875);
        // A string with a limit of 20 takes 22 bytes, from 26 to 47, so the raw bytes start at 48.
        Assert.True(plc.WriteString(1, "26", "hello", 20));
        Assert.True(plc.WriteRawBytes(1, 48, "ABCD"u8.ToArray()));
        // The date takes 12 bytes, from 52 to 63, so the next string starts at 64.
        Assert.True(plc.WriteDateTime(1, "52", date));
        // A string's length byte and buffer count its encoded bytes: "é中" is 5 bytes in UTF-8.
        Assert.True(plc.WriteString(1, "64", "é中", 20));

        Assert.Equal(true, plc.ReadValue(1, "0.3", type: "bool"));
        Assert.Equal((short)-1234, plc.ReadValue(1, "2", type: "int"));
        // uint reads back as ushort and int as short, both 16-bit values.
        Assert.Equal((ushort)7, plc.ReadValue(1, "4", type: "uint"));
        Assert.Equal(-123456, plc.ReadValue(1, "6", type: "dint"));
        Assert.Equal(4_000_000_000, plc.ReadValue(1, "10", type: "udint"));
        Assert.Equal(2.5f, plc.ReadValue(1, "14", type: "real"));
        Assert.Equal(9.875, plc.ReadValue(1, "18", type: "lreal"));
        Assert.Equal("hello", plc.ReadValue(1, "26", 20, "string"));
        Assert.Equal("ABCD", plc.ReadValue(1, "48", 4, "char[]"));
        // The date's 250 ms is stored as 250,000,000 ns, which is the 0x0EE6B280 checked below.
        Assert.Equal(date, plc.ReadValue(1, "52", type: "date"));

        // The PLC holds an LReal and the DTL nanoseconds big-endian.
        Assert.Equal(new byte[] { 0x40, 0x23, 0xC0, 0, 0, 0, 0, 0 },
            plc.ReadRawBytes(new S7PlcNode { Db = 1, StartAddress = 18, EndAddress = 25 }));
        // The DTL weekday counts Sunday as 1, so 2026-12-14, a Monday, is 2.
        Assert.Equal(new byte[] { 2, 8, 30, 15, 0x0E, 0xE6, 0xB2, 0x80 },
            plc.ReadRawBytes(new S7PlcNode { Db = 1, StartAddress = 56, EndAddress = 63 }));
        // 20 is the limit and 5 the current length in bytes. They are followed by é as C3 A9 and 中
        // as E4 B8 AD.
        Assert.Equal(new byte[] { 20, 5, 0xC3, 0xA9, 0xE4, 0xB8, 0xAD },
            plc.ReadRawBytes(new S7PlcNode { Db = 1, StartAddress = 64, EndAddress = 70 }));

        device.Status = 0x04;
        await Wait.UntilAsync(() => !plc.IsRunning);
        // After STOP, reads give the type's default instead of the stored value: 0, false and an
        // empty string.
        Assert.Equal((short)0, plc.ReadValue(1, "2", type: "int"));
        Assert.Equal(false, plc.ReadValue(1, "0.3", type: "bool"));
        Assert.Equal("", plc.ReadValue(1, "26", 20, "string"));
    }

    [Fact]
    public async Task RawBytesAreReadInChunks()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.11");
        var plc = running.Plc;
        // 450 bytes of i × 7, cut to a byte, are written in pieces of at most 200 bytes, since a
        // 201-byte write is refused below.
        var data = Enumerable.Range(0, 450).Select(i => (byte)(i * 7)).ToArray();
        for (var start = 0; start < data.Length; start += 200)
            Assert.True(plc.WriteRawBytes(1, start, data[start..Math.Min(start + 200, data.Length)]));

        var node = new S7PlcNode { Db = 1, StartAddress = 0, EndAddress = 449 };
        // The inclusive range 0 to 449 must come back as all 450 bytes, both sync and async.
        Assert.Equal(data, plc.ReadRawBytes(node));
        Assert.Equal(data, await plc.ReadRawBytesAsync(node));

        Exception? error = null;
        plc.OnError += (_, e) => error = e;
        // A range that ends before it starts gives null and reports an ArgumentException through
        // OnError instead of throwing.
        Assert.Null(plc.ReadRawBytes(new S7PlcNode { Db = 1, StartAddress = 10, EndAddress = 5 }));
        Assert.IsType<ArgumentException>(error);
        // The test expects a 201-byte write to be refused with false.
        Assert.False(plc.WriteRawBytes(1, 0, new byte[201]));
    }
}
