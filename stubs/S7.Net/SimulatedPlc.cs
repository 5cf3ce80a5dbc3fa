// Stand-in for the PLC itself, a device: an in-process memory image with no sockets and no S7
// protocol, created for the IP address it answers at. S7.Net.Plc.Open connects to it. Replace it
// with a real PLC.
using System.Collections.Concurrent;

namespace S7.Net;

public sealed class SimulatedPlc : IDisposable
{
    private static readonly ConcurrentDictionary<string, SimulatedPlc> Devices = new();

    private readonly ConcurrentDictionary<int, byte[]> _dataBlocks = new();
    private readonly Dictionary<DataType, byte[]> _areas = new()
    {
        [DataType.Input] = new byte[1024],
        [DataType.Output] = new byte[1024],
        [DataType.Memory] = new byte[1024]
    };
    private readonly object _lock = new();
    private volatile int _session;

    public SimulatedPlc(string ip)
    {
        Ip = ip;
        if (!Devices.TryAdd(ip, this))
            throw new InvalidOperationException($"A PLC already answers at {ip}.");
    }

    public string Ip { get; }

    /// <summary>
    /// The CPU status byte: 0x08 RUN (the default), 0x04 STOP.
    /// </summary>
    public byte Status { get; set; } = 0x08;

    public bool IsOn { get; private set; } = true;

    public SimulatedPlc AddDataBlock(int number, int size)
    {
        _dataBlocks[number] = new byte[size];
        return this;
    }

    /// <summary>
    /// Drops every open connection and refuses new ones until SwitchOn.
    /// </summary>
    public void SwitchOff()
    {
        lock (_lock)
        {
            IsOn = false;
            _session++;
        }
    }

    public void SwitchOn()
    {
        IsOn = true;
    }

    public void Dispose()
    {
        SwitchOff();
        Devices.TryRemove(new KeyValuePair<string, SimulatedPlc>(Ip, this));
    }

    internal static SimulatedPlc? At(string ip) => Devices.TryGetValue(ip, out var device) ? device : null;

    internal int Connect()
    {
        lock (_lock)
        {
            return IsOn ? _session : throw new PlcException(ErrorCode.ConnectionError, $"The PLC at {Ip} is switched off.");
        }
    }

    internal bool IsOpen(int session) => IsOn && session == _session;

    internal byte[] Read(DataType area, int db, int start, int count)
    {
        lock (_lock)
        {
            return Memory(area, db, start, count).AsSpan(start, count).ToArray();
        }
    }

    internal void Write(DataType area, int db, int start, byte[] bytes)
    {
        lock (_lock)
        {
            bytes.CopyTo(Memory(area, db, start, bytes.Length), start);
        }
    }

    internal void WriteBit(DataType area, int db, int start, int bit, bool value)
    {
        if (bit is < 0 or > 7)
            throw new PlcException(ErrorCode.WrongVarFormat, $"Bit {bit} is not 0 to 7.");
        lock (_lock)
        {
            var memory = Memory(area, db, start, 1);
            memory[start] = (byte)(value ? memory[start] | 1 << bit : memory[start] & ~(1 << bit));
        }
    }

    private byte[] Memory(DataType area, int db, int start, int count)
    {
        var memory = area == DataType.DataBlock ? _dataBlocks.GetValueOrDefault(db) : _areas[area];
        if (memory == null || start < 0 || count < 0 || start + count > memory.Length)
            throw new PlcException(ErrorCode.OutOfRange, $"{area} {db} holds no bytes {start} to {start + count - 1}.");
        return memory;
    }
}
