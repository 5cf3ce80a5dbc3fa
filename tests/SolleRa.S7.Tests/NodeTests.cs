/*
 * Tests node-level reads and writes through S7Plc on a running PLC from Wait.RunningPlcAsync. It
 * covers typed single nodes in data blocks and bit areas, batch reads across two blocks that give
 * null for a bad node, and batch writes that merge adjacent nodes and report each node through its
 * own events. It also covers reading a struct. Node types are given as strings such as int, dint,
 * real, lreal, date and string.
 */
using System.Collections.Concurrent;

namespace SolleRa.S7.Tests;

public class NodeTests
{
    [Fact]
    public async Task WriteNodeThenReadNode()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.30");
        var plc = running.Plc;
        // The 600 ms part checks that a date node keeps sub-second precision through the round
        // trip.
        var date = new DateTime(2026, 1, 2, 3, 4, 5, 600);
        var flag = S7PlcNode.CreateDBNode("flag", "bool", 1, "0.1");
        var count = S7PlcNode.CreateDBNode("count", "int", 1, "2");
        var total = S7PlcNode.CreateDBNode("total", "lreal", 1, "16");
        var when = S7PlcNode.CreateDBNode("when", "date", 1, "24");
        var name = S7PlcNode.CreateDBNode("name", "string", 1, "40");
        // BitLength is set as the string's length limit, like the 5 passed to WriteString in the
        // next test.
        name.BitLength = 10;

        Assert.True(plc.WriteNode(flag, true));
        Assert.True(plc.WriteNode(count, -7));
        Assert.True(plc.WriteNode(total, 9.875));
        Assert.True(plc.WriteNode(when, date));
        Assert.True(plc.WriteNode(name, "abc"));

        Assert.True(plc.ReadNode<bool>(flag));
        Assert.Equal(-7, plc.ReadNode<int>(count));
        Assert.Equal(9.875, plc.ReadNode<double>(total));
        Assert.Equal(date, plc.ReadNode<DateTime>(when));
        Assert.Equal("abc", plc.ReadNode<string>(name));

        var lamp = S7PlcNode.CreateQNode("lamp", "1.2");
        // A Q node addresses the output area. M1.2 was never written, so reading it by address
        // string gives false.
        plc.WriteSimpleNode(lamp, true);
        Assert.True(plc.ReadSimpleNode(lamp));
        Assert.True(plc.ReadNode<bool>(lamp));
        Assert.False(plc.ReadSimpleNode("M1.2"));

        // WriteNode with no value argument, on a node whose Value was never set, is expected to
        // throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => plc.WriteNode(S7PlcNode.CreateDBNode("empty", "int", 1, "2")));
        // An unknown type name makes ReadNode<int> throw InvalidCastException.
        Assert.Throws<InvalidCastException>(() => plc.ReadNode<int>(S7PlcNode.CreateDBNode("odd", "foo", 1, "2")));
        // A word node given an int fails without throwing: WriteNode returns false.
        Assert.False(plc.WriteNode(S7PlcNode.CreateDBNode("word", "word", 1, "2"), 1));
    }

    [Fact]
    public async Task ReadNodesAcrossDataBlocks()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.31");
        var plc = running.Plc;
        plc.WriteBool(1, "0.2", true);
        plc.WriteDInt(1, "4", 42);
        plc.WriteDouble(2, "0", 9.875);
        plc.WriteFloat(2, "8", 1.5f);
        // The string at DB2.20 is written with a length limit of 5, matching the BitLength given
        // to its node.
        plc.WriteString(2, 20, "xy", 5);
        var name = S7PlcNode.CreateDBNode("name", "string", 2, "20");
        name.BitLength = 5;
        List<S7PlcNode> nodes =
        [
            S7PlcNode.CreateDBNode("flag", "bool", 1, "0.2"),
            S7PlcNode.CreateDBNode("count", "dint", 1, "4"),
            S7PlcNode.CreateDBNode("total", "lreal", 2, "0"),
            S7PlcNode.CreateDBNode("speed", "real", 2, "8"),
            name,
            S7PlcNode.CreateDBNode("bad", "dint", 1, "x")
        ];

        // The sync and async batch reads must both give the same six entries. The bad node, whose
        // offset x cannot be parsed, gets null without stopping the others.
        foreach (var read in new[] { plc.ReadNodes(nodes), await plc.ReadNodesAsync(nodes) })
        {
            Assert.Equal(6, read.Count);
            Assert.Equal(true, read["flag"]);
            // Each value comes back boxed in its own CLR type: dint as int, lreal as double, real
            // as float.
            Assert.Equal(42, read["count"]);
            Assert.Equal(9.875, read["total"]);
            Assert.Equal(1.5f, read["speed"]);
            Assert.Equal("xy", read["name"]);
            Assert.Null(read["bad"]);
        }
    }

    [Fact]
    public async Task WriteNodesMergesContiguousNodesAndReportsEach()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.32");
        var plc = running.Plc;
        // a fits in the 512-byte block, but is merged with b, which runs past its end.
        var a = S7PlcNode.CreateDBNode("a", "int", 1, "508");
        var b = S7PlcNode.CreateDBNode("b", "dint", 1, "510");
        var c = S7PlcNode.CreateDBNode("c", "real", 1, "0");
        var d = S7PlcNode.CreateDBNode("d", "bool", 1, "4.1");
        var e = S7PlcNode.CreateDBNode("e", "int", 1, "6");
        (a.Value, b.Value, c.Value, d.Value, e.Value) = (1, 2, 2.5f, true, "abc");
        var succeeded = new ConcurrentQueue<string>();
        var failed = new ConcurrentQueue<string>();
        foreach (var node in new[] { a, b, c, d, e })
        {
            node.WriteSucceeded += (n, value) => succeeded.Enqueue($"{n.Title}={value}");
            node.WriteFailed += (n, _, _) => failed.Enqueue(n.Title);
        }

        // The return value counts the nodes written. c (bytes 0 to 3) and d (byte 4) succeed. a
        // and b are merged into one run from 508 to 513, which passes the block's end, so both
        // fail. e fails on its value.
        Assert.Equal(2, plc.WriteNodes(new List<S7PlcNode> { a, b, c, d, e }));
        Assert.Equal(["c=2.5", "d=True"], succeeded.Order());
        Assert.Equal(["a", "b", "e"], failed.Order());
        // DB1.508 still reads 0, so the failed merged write left a unwritten as well.
        Assert.Equal((short)0, plc.ReadValue(1, "508", type: "int"));
        Assert.Equal(2.5f, plc.ReadValue(1, "0", type: "real"));
        Assert.True(plc.ReadBool(1, "4.1"));

        a.Value = 9;
        // On its own, a fits inside the block and is written.
        Assert.Equal(1, await plc.WriteNodesAsync(new List<S7PlcNode> { a }));
        Assert.Equal((short)9, plc.ReadValue(1, "508", type: "int"));

        // A null value in the dictionary falls back to the node's own Value.
        plc.WriteBool(1, "4.1", false);
        // d's own Value, true, overwrites the false just written, and WriteSucceeded reports it
        // again.
        Assert.Equal(1, plc.WriteNodes(new Dictionary<S7PlcNode, object> { [d] = null! }));
        Assert.True(plc.ReadBool(1, "4.1"));
        Assert.Equal("d=True", succeeded.Last());
    }

    [Fact]
    public async Task ReadStructReadsRunsAndSingleNodes()
    {
        using var running = await Wait.RunningPlcAsync("127.0.0.33");
        var plc = running.Plc;
        plc.WriteShort(1, "0", 1);
        plc.WriteShort(1, "2", 2);
        plc.WriteShort(1, "4", 3);
        plc.WriteFloat(1, "10", 4.5f);
        plc.WriteBool(1, "20.3", true);
        plc.WriteBool(1, "20.5", true);
        var motor = new S7PlcNodeStruct("motor");
        motor.AddNode(S7PlcNode.CreateDBNode("a", "int", 1, "0"));
        motor.AddNode(S7PlcNode.CreateDBNode("b", "int", 1, "2"));
        motor.AddNode(S7PlcNode.CreateDBNode("c", "int", 1, "4"));
        motor.AddNode(S7PlcNode.CreateDBNode("d", "real", 1, "10"));
        motor.AddNode(S7PlcNode.CreateDBNode("x", "bool", 1, "20.3"));
        motor.AddNode(S7PlcNode.CreateDBNode("y", "bool", 1, "20.4"));
        motor.AddNode(S7PlcNode.CreateDBNode("z", "bool", 1, "20.5"));

        var read = plc.ReadStruct(motor);
        // Each struct member is read by title. The int members come back as short, and y at 20.4,
        // never written, reads false.
        Assert.Equal([(short)1, (short)2, (short)3, 4.5f, true, false, true],
            new[] { "a", "b", "c", "d", "x", "y", "z" }.Select(title => read[title]));
        // ReadBatchNode is expected to throw InvalidOperationException for a node that has Db,
        // Offset and Type but no Title.
        Assert.Throws<InvalidOperationException>(() => plc.ReadBatchNode(new S7PlcNode { Db = 1, Offset = "0", Type = "int" }));
    }
}
