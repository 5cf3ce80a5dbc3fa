/*
 * Describes one S7 PLC connection (name, CPU type string, IP, rack, slot) and its list of nodes,
 * and lazily owns the S7Plc built from those settings. GetPlc keeps a private snapshot of the
 * connection fields and rebuilds the PLC only when Name, Type, Ip, Rack or Slot differ from it, so
 * Equals and GetHashCode decide what counts as a connection change. Node lookup, removal and
 * update match titles ignoring case, while Merge matches them exactly.
 */
using System.Net;
using SolleRa.Config;
using Newtonsoft.Json;

namespace SolleRa.S7;

public class S7PlcConfig : ConfigBase
{
    /// <summary>
    /// Connection built by GetPlc and reused across calls until the connection fields change or
    /// DisposePlc runs.
    /// </summary>
    private S7Plc? _plc;
    /// <summary>
    /// Clone taken when _plc was last rebuilt, used only for change detection; null before the
    /// first GetPlc call.
    /// </summary>
    private S7PlcConfig? _cachedConfig;

#pragma warning disable CA1864
    public override int GetHashCode()
    {
        // The same fields as Equals.
        return HashCode.Combine(Name, Type, Ip, Rack, Slot);
    }

    public IPAddress GetIp()
    {
        // A malformed or blank Ip yields IPAddress.None instead of throwing, so callers have to
        // check for it.
        if (!IPAddress.TryParse(Ip, out var ipAddress))
        {
            return IPAddress.None;
        }

        return ipAddress;
    }

    public override string ToString()
    {
        return $"{Name} {Type} {Ip} {Rack} {Slot}";
    }

    public override bool Equals(object? obj)
    {
        if (obj is not S7PlcConfig other)
        {
            return false;
        }

        // Key, Description, Enabled and Nodes are ignored, so configs with different node lists
        // still compare equal.
        return Name == other.Name &&
               Type == other.Type &&
               Ip == other.Ip &&
               Rack == other.Rack &&
               Slot == other.Slot;
    }
#pragma warning restore CA1864

    public override ConfigValidationResult Validate()
    {
        var result = base.Validate();

        if (string.IsNullOrWhiteSpace(Ip))
        {
            result.AddError("IP不能为空");
        }

        if (string.IsNullOrWhiteSpace(Type))
        {
            result.AddError("Plc 类型不能为空");
        }

        if (string.IsNullOrWhiteSpace(Name))
        {
            result.AddError("Plc 名称不能为空");
        }

        return result;

    }

    public short Rack { get; set; }

    [JsonIgnore]
    public int Count => Nodes.Count;

    public string Key { get; set; } = "s7";

    public string Name { get; set; } = "plc";

    public string Type { get; set; } = "S7-1500";

    public string Ip { get; set; } = "192.168.0.1";

    public short Slot { get; set; } = 1;

    public bool Enabled { get; set; } = true;

    public List<S7PlcNode> Nodes { get; set; } = [];

    public S7PlcConfig()
    {
    }

    /// <summary>
    /// Copies every settable property and clones each node, so editing the copy's list or node
    /// properties leaves the source alone. Node Clone is shallow, so Items lists and Value objects
    /// stay shared. _plc and _cachedConfig are not copied.
    /// </summary>
    private S7PlcConfig(S7PlcConfig source)
    {
        Key = source.Key;
        Name = source.Name;
        Type = source.Type;
        Ip = source.Ip;
        Rack = source.Rack;
        Slot = source.Slot;
        Description = source.Description;
        Enabled = source.Enabled;

        Nodes = new List<S7PlcNode>(source.Nodes.Select(node => (S7PlcNode)node.Clone()));
    }

    public S7PlcConfig Clone()
    {
        return new S7PlcConfig(this);
    }

    public void Merge(IConfig other)
    {
        if (other is not S7PlcConfig otherConfig)
        {
            throw new ArgumentException("Merge operation requires an S7PlcConfig instance.", nameof(other));
        }

        // Blank strings and a zero Rack or Slot mean keep the current value, so Merge cannot clear
        // a field or set Rack to 0. Enabled is always taken from other. Example: merging Rack 0,
        // Slot 2 into Rack 0, Slot 1 gives Rack 0, Slot 2.
        Name = !string.IsNullOrWhiteSpace(otherConfig.Name) ? otherConfig.Name : Name;
        Type = !string.IsNullOrWhiteSpace(otherConfig.Type) ? otherConfig.Type : Type;
        Ip = !string.IsNullOrWhiteSpace(otherConfig.Ip) ? otherConfig.Ip : Ip;
        Rack = otherConfig.Rack != 0 ? otherConfig.Rack : Rack;
        Slot = otherConfig.Slot != 0 ? otherConfig.Slot : Slot;
        Description = !string.IsNullOrWhiteSpace(otherConfig.Description) ? otherConfig.Description : Description;
        Enabled = otherConfig.Enabled;

        foreach (var newNode in otherConfig.Nodes)
        {
            // Matching uses case-sensitive ==, and the incoming node object itself is stored
            // rather than a clone.
            var existingNode = Nodes.FirstOrDefault(n => n.Title == newNode.Title);
            if (existingNode != null)
            {
                var index = Nodes.IndexOf(existingNode);
                Nodes[index] = newNode;
            }
            else
            {
                Nodes.Add(newNode);
            }
        }
    }

    public S7Plc GetPlc()
    {
        // On the first call _cachedConfig is null, so Equals returns false and a new PLC is built.
        if (Equals(_cachedConfig))
        {
            if (_plc == null)
            {
                _plc = new S7Plc(
                    cpuType: DeviceCpuMapping.GetCpuTypeFromDeviceName(Type),
                    ip: Ip,
                    rack: Rack,
                    slot: Slot,
                    name: Name
                );
            }
            _plc.Config = this;
            return _plc;
        }

        // The connection fields changed, so the old PLC is disposed before its replacement is
        // built.
        _plc?.Dispose();
        _plc = new S7Plc(
            cpuType: DeviceCpuMapping.GetCpuTypeFromDeviceName(Type),
            ip: Ip,
            rack: Rack,
            slot: Slot,
            name: Name
        );
        // Snapshot for the next comparison. DisposePlc leaves it holding no PLC of its own.
        _cachedConfig = Clone();
        _cachedConfig.DisposePlc();
        _plc.Config = this;
        return _plc;
    }

    public void DisposePlc()
    {
        _plc?.Dispose();
        _plc = null;
    }

    public S7PlcNode? GetNode(string nodeTitle)
    {
        return Nodes.FirstOrDefault(node => string.Equals(node.Title, nodeTitle, StringComparison.OrdinalIgnoreCase));
    }

    public void RemoveNode(string nodeTitle)
    {
        if (Nodes.Any(node => string.Equals(node.Title, nodeTitle, StringComparison.OrdinalIgnoreCase)))
        {
            Nodes.Remove(Nodes.First(node => string.Equals(node.Title, nodeTitle, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public void UpdateNode(S7PlcNode node)
    {
        if (Nodes.Any(n => string.Equals(n.Title, node.Title, StringComparison.OrdinalIgnoreCase)))
        {
            var existingNode = Nodes.First(n => string.Equals(n.Title, node.Title, StringComparison.OrdinalIgnoreCase));
            var index = Nodes.IndexOf(existingNode);
            Nodes[index] = node;
        }
        else
        {
            Nodes.Add(node);
        }
    }

    public void AddNode(S7PlcNode node)
    {
        // A duplicate title, compared ignoring case, is skipped silently. UpdateNode replaces
        // instead.
        if (Nodes.Any(n => string.Equals(n.Title, node.Title, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        else
        {
            Nodes.Add(node);
        }
    }
}
