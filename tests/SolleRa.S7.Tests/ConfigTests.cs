/*
 * Tests the settings, config and manager layer above the PLC connection. Settings deserialized
 * from JSON hand out configs by key and cache S7Plc instances per config. Configs validate, clone,
 * merge and edit their node lists. The static S7PlcManager registers configs, creates PLCs on
 * request and raises creation and removal events. Each test uses its own IP address.
 */
using Newtonsoft.Json;

namespace SolleRa.S7.Tests;

public class ConfigTests
{
    [Fact]
    public void SettingsFromJsonGiveConfigsAndCachedPlcs()
    {
        // Newtonsoft matches property names ignoring case, so the lowercase "configs" key still
        // binds.
        var settings = JsonConvert.DeserializeObject<S7PlcSettings>("""
            { "configs": [ { "Key": "a", "Name": "A", "Type": "S7-1200", "Ip": "127.0.0.60",
                "Nodes": [ { "Title": "speed", "Type": "real", "Db": 1, "Offset": "4" } ] } ] }
            """)!;
        var config = settings.Get("a")!;
        // Node lookup ignores case, so SPEED finds the node titled speed.
        Assert.Equal("real", config.GetNode("SPEED")!.Type);
        // GetPlc looks up by key, not by name: "A" is only the name here, so it gives null.
        Assert.Null(settings.GetPlc("A"));

        var plc = settings.GetPlc("a");
        // Changing Description keeps the cached PLC, but changing Ip makes GetPlc return a new
        // instance. So only the connection fields decide whether the cache is reused.
        config.Description = "only the connection fields count";
        Assert.Same(plc, settings.GetPlc("a"));
        config.Ip = "127.0.0.61";
        Assert.NotSame(plc, settings.GetPlc("a"));
        // S5-100 is not one of the names DeviceCpuMapping accepts, and that method throws
        // ArgumentException. The test expects the exception on every call, not just the first.
        config.Type = "S5-100";
        Assert.Throws<ArgumentException>(() => config.GetPlc());
        Assert.Throws<ArgumentException>(() => config.GetPlc());
        config.DisposePlc();
    }

    [Fact]
    public void ConfigValidatesClonesMergesAndEditsNodes()
    {
        // Validate reports a blank IP, type and name in this order, and an IP of only whitespace
        // counts as blank.
        Assert.Equal(["IP不能为空", "Plc 类型不能为空", "Plc 名称不能为空"],
            new S7PlcConfig { Ip = " ", Type = "", Name = "" }.Validate().Errors);
        // A default config passes all three checks, so its default IP, type and name are not
        // blank.
        Assert.True(new S7PlcConfig().Validate().IsValid);

        var config = new S7PlcConfig { Key = "k1", Name = "a", Ip = "127.0.0.62", Rack = 1, Slot = 2, Nodes = [S7PlcNode.CreateDBNode("x", "int", 1, "0")] };
        var clone = config.Clone();
        // A clone is equal to the original and hashes the same, so a HashSet holding the original
        // contains it. Clearing the clone's nodes leaves the original with one node, so the two
        // configs do not share a list.
        Assert.Equal(config, clone);
        Assert.Equal("k1", clone.Key);
        Assert.Contains(clone, new HashSet<S7PlcConfig> { config });
        clone.Nodes.Clear();
        Assert.Single(config.Nodes);

        // The expected outcome is that the blank name, empty IP and zero Rack and Slot are
        // skipped, so a, the old IP, 1 and 2 stay. Type, Enabled = false and the nodes are taken,
        // giving a real x and a bool y.
        config.Merge(new S7PlcConfig
        {
            Name = " ", Type = "S7-300", Ip = "", Rack = 0, Slot = 0, Enabled = false,
            Nodes = [S7PlcNode.CreateDBNode("x", "real", 1, "4"), S7PlcNode.CreateDBNode("y", "bool", 1, "8.0")]
        });
        Assert.Equal(("a", "S7-300", "127.0.0.62", (short)1, (short)2, false),
            (config.Name, config.Type, config.Ip, config.Rack, config.Slot, config.Enabled));
        Assert.Equal(["real", "bool"], config.Nodes.Select(n => n.Type));
        // Merging anything other than an S7PlcConfig throws ArgumentException.
        Assert.Throws<ArgumentException>(() => config.Merge(new S7PlcSettings()));

        // Titles match ignoring case. X replaces x and takes the new spelling, and after y is
        // removed only X is left, so no separate Y node remains.
        config.AddNode(S7PlcNode.CreateDBNode("Y", "int", 1, "0"));
        config.UpdateNode(S7PlcNode.CreateDBNode("X", "dint", 1, "0"));
        config.RemoveNode("y");
        Assert.Equal(["X"], config.Nodes.Select(n => n.Title));

        // A JSON round trip must keep both the config and its node list equal.
        var back = JsonConvert.DeserializeObject<S7PlcConfig>(JsonConvert.SerializeObject(config))!;
        Assert.Equal(config, back);
        Assert.Equal(config.Nodes, back.Nodes);
    }

    [Fact]
    public void ManagerRegistersCreatesAndRemovesPlcs()
    {
        var created = new List<string>();
        var removed = new List<string>();
        Action<string, S7Plc> onCreated = (key, _) => created.Add(key);
        Action<string> onRemoved = removed.Add;
        // S7PlcManager is static, so the handlers are detached in finally to keep them out of
        // other tests.
        S7PlcManager.OnPlcCreated += onCreated;
        S7PlcManager.OnPlcRemoved += onRemoved;
        try
        {
            S7PlcManager.Register(new S7PlcConfig { Key = "manager", Ip = "127.0.0.63" });
            // Register only stores the config; TryGet gives null until Get creates the PLC.
            Assert.Null(S7PlcManager.TryGet("manager"));
            var plc = S7PlcManager.Get("manager");
            Assert.Same(plc, S7PlcManager.TryGet("manager"));
            // Get with a config whose key already has a PLC returns that PLC and ignores the new
            // IP.
            Assert.Same(plc, S7PlcManager.Get(new S7PlcConfig { Key = "manager", Ip = "127.0.0.64" }));

            Assert.True(S7PlcManager.Remove("manager"));
            Assert.False(S7PlcManager.Remove("manager"));
            // After Remove, the config is still registered, so Get builds a new PLC. That is the
            // second "manager" in created.
            Assert.NotSame(plc, S7PlcManager.Get("manager"));
            Assert.Throws<InvalidOperationException>(() => S7PlcManager.Get("unregistered"));

            // Clear also drops the configs, and it raises OnPlcRemoved for the PLC made at the
            // earlier Get. Together with the earlier Remove, that gives two removals.
            S7PlcManager.Clear();
            Assert.False(S7PlcManager.HasConfig("manager"));
            Assert.Equal(["manager", "manager"], created);
            Assert.Equal(["manager", "manager"], removed);
        }
        finally
        {
            S7PlcManager.OnPlcCreated -= onCreated;
            S7PlcManager.OnPlcRemoved -= onRemoved;
        }
    }
}
