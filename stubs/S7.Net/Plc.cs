// Stand-in for the S7netplus package (namespace S7.Net), which is not served here: the connection
// to one PLC, with only the members SolleRa.S7 calls. Instead of speaking S7 over the network it
// connects to the in-process SimulatedPlc created for its IP address. Values are S7 big-endian.
using System.Buffers.Binary;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using S7.Net.Types;

namespace S7.Net;

public class Plc : IDisposable
{
    // "DB1.DBX4.2", "DB1.DBW4"; a trailing ".bit" after B, W, D, L or G is ignored.
    private static readonly Regex DbAddress = new(@"^DB(\d{1,5})\.DB([XBWDLG])(\d{1,5})(?:\.(\d{1,5}))?$", RegexOptions.IgnoreCase);
    // "I0.1", "Q2.0", "M10.7"
    private static readonly Regex AreaBitAddress = new(@"^([IQM])(\d{1,5})\.([0-7])$", RegexOptions.IgnoreCase);

    private readonly string _ip;
    private SimulatedPlc? _device;
    private int _session;

    /// <summary>
    /// Only the IP is kept. The cpu, rack and slot arguments are ignored here, whereas S7netplus
    /// uses them to address the CPU when it connects.
    /// </summary>
    public Plc(CpuType cpu, string ip, short rack, short slot)
    {
        _ip = ip;
    }

    public bool IsConnected => OpenDevice != null;

    public void Open()
    {
        var device = SimulatedPlc.At(_ip) ?? throw new PlcException(ErrorCode.ConnectionError, $"No PLC answers at {_ip}.");
        _session = device.Connect();
        _device = device;
    }

    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Open();
        return Task.CompletedTask;
    }

    public void Close()
    {
        _device = null;
    }

    public void Dispose()
    {
        Close();
    }

    /// <summary>
    /// The CPU status: 0x08 RUN, 0x04 STOP.
    /// </summary>
    public Task<byte> ReadStatusAsync(CancellationToken cancellationToken = default)
    {
        // The token is ignored here, and the status comes from the device's Status property
        // instead of a request sent to the CPU.
        return Task.FromResult(Device.Status);
    }

    public object Read(string address)
    {
        var (area, db, start, kind, bit) = Parse(address);
        if (kind == 'X')
            return (ReadBytes(area, db, start, 1)[0] & 1 << bit) != 0;

        var bytes = ReadBytes(area, db, start, kind switch { 'B' => 1, 'W' => 2, 'D' => 4, _ => 8 });
        return kind switch
        {
            'B' => bytes[0],
            'W' => BinaryPrimitives.ReadUInt16BigEndian(bytes),
            'D' => BinaryPrimitives.ReadUInt32BigEndian(bytes),
            'L' => BinaryPrimitives.ReadUInt64BigEndian(bytes),
            _ => (object)BinaryPrimitives.ReadDoubleBigEndian(bytes)
        };
    }

    /// <summary>
    /// S7String returns the current characters of a string of at most varCount characters; Bit
    /// returns varCount bits from bit 0 of startByteAdr.
    /// </summary>
    public object Read(DataType dataType, int db, int startByteAdr, VarType varType, int varCount, byte bitAdr = 0)
    {
        // Only S7String and Bit are read here. Other VarTypes, such as Int, Word or Real, throw
        // WrongVarFormat, whereas S7netplus reads and converts them.
        switch (varType)
        {
            case VarType.S7String:
                var bytes = ReadBytes(dataType, db, startByteAdr, varCount + 2);
                return Encoding.ASCII.GetString(bytes, 2, Math.Min(bytes[1], varCount));
            case VarType.Bit:
                return new BitArray(ReadBytes(dataType, db, startByteAdr, (varCount + 7) / 8)) { Length = varCount };
            default:
                throw new PlcException(ErrorCode.WrongVarFormat, $"Reading {varType} is not supported.");
        }
    }

    public byte[] ReadBytes(DataType dataType, int db, int startByteAdr, int count)
    {
        return Device.Read(dataType, db, startByteAdr, count);
    }

    public object ReadStruct(Type structType, int db, int startByteAdr = 0)
    {
        return Struct.FromBytes(structType, ReadBytes(DataType.DataBlock, db, startByteAdr, Struct.GetStructSize(structType)));
    }

    public void Write(string address, object value)
    {
        var (area, db, start, kind, bit) = Parse(address);
        Write(area, db, start, value, kind == 'X' ? bit : -1);
    }

    /// <summary>
    /// A bitAdr writes one bit; otherwise the value is written by its runtime type.
    /// </summary>
    public void Write(DataType dataType, int db, int startByteAdr, object value, int bitAdr = -1)
    {
        if (bitAdr != -1)
            WriteBit(dataType, db, startByteAdr, bitAdr, Convert.ToBoolean(value));
        else
            WriteBytes(dataType, db, startByteAdr, ToBytes(value));
    }

    public void WriteBit(DataType dataType, int db, int startByteAdr, int bitAdr, bool value)
    {
        Device.WriteBit(dataType, db, startByteAdr, bitAdr, value);
    }

    public void WriteBytes(DataType dataType, int db, int startByteAdr, byte[] value)
    {
        Device.Write(dataType, db, startByteAdr, value);
    }

    private SimulatedPlc? OpenDevice => _device is { } device && device.IsOpen(_session) ? device : null;

    private SimulatedPlc Device => OpenDevice
        ?? throw new PlcException(ErrorCode.ConnectionError, $"Not connected to the PLC at {_ip}.");

    private static (DataType Area, int Db, int Start, char Kind, int Bit) Parse(string address)
    {
        var match = DbAddress.Match(address);
        if (match.Success)
        {
            var kind = char.ToUpperInvariant(match.Groups[2].Value[0]);
            var bit = match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : -1;
            if (kind != 'X' || bit is >= 0 and <= 7)
                return (DataType.DataBlock, int.Parse(match.Groups[1].Value), int.Parse(match.Groups[3].Value), kind, bit);
        }

        match = AreaBitAddress.Match(address);
        if (!match.Success)
            throw new PlcException(ErrorCode.WrongVarFormat, $"Malformed address '{address}'.");

        var area = char.ToUpperInvariant(match.Groups[1].Value[0]) switch
        {
            'I' => DataType.Input,
            'Q' => DataType.Output,
            _ => DataType.Memory
        };
        return (area, 0, int.Parse(match.Groups[2].Value), 'X', int.Parse(match.Groups[3].Value));
    }

    private static byte[] ToBytes(object value)
    {
        return value switch
        {
            bool b => [(byte)(b ? 1 : 0)],
            byte b => [b],
            sbyte s => [(byte)s],
            short s => BigEndian(BitConverter.GetBytes(s)),
            ushort s => BigEndian(BitConverter.GetBytes(s)),
            int i => BigEndian(BitConverter.GetBytes(i)),
            uint i => BigEndian(BitConverter.GetBytes(i)),
            float f => BigEndian(BitConverter.GetBytes(f)),
            long l => BigEndian(BitConverter.GetBytes(l)),
            ulong l => BigEndian(BitConverter.GetBytes(l)),
            double d => BigEndian(BitConverter.GetBytes(d)),
            _ => throw new PlcException(ErrorCode.WrongVarFormat, $"Cannot write a value of type {value.GetType()}.")
        };
    }

    private static byte[] BigEndian(byte[] bytes)
    {
        if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
        return bytes;
    }
}
