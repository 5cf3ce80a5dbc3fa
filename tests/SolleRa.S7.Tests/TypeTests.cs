/*
 * Checks static helpers against fixed inputs. TIA type names are mapped to .NET types, S7.Net
 * VarTypes and byte lengths, and device names to CpuType. Offset strings are parsed and
 * normalised, S7 strings are built and parsed, and big-endian values are read from byte arrays.
 */
using S7.Net;

namespace SolleRa.S7.Tests;

public class TypeTests
{
    [Fact]
    public void TypeHelperMapsTiaTypes()
    {
        Assert.Equal((typeof(ushort), VarType.Word), TypeHelper.ConvertTiaTypeToTypes("UInt"));
        // Lookup ignores case: UInt and uint name the same type.
        Assert.Equal(2, TypeHelper.GetTypeLength("uint"));
        Assert.Equal((typeof(sbyte), VarType.Byte), TypeHelper.ConvertTiaTypeToTypes("SInt"));
        Assert.Equal(typeof(double), TypeHelper.ConvertTiaTypeToCSharpType("LReal"));
        // Unknown names fall back to object and String rather than throwing, yet report a length
        // of 0.
        Assert.Equal((typeof(object), VarType.String), TypeHelper.ConvertTiaTypeToTypes("unknown"));
        Assert.Equal(0, TypeHelper.GetTypeLength("unknown"));
        Assert.Equal(0, TypeHelper.GetTypeLength(""));
        Assert.Null(TypeHelper.ConvertTiaTypeToCSharpType(null));
        // Unlike the other lookups, an empty name here throws.
        Assert.Throws<ArgumentException>(() => TypeHelper.ConvertTiaTypeToVarType(""));
    }

    [Fact]
    public void DeviceNamesMapToCpuTypes()
    {
        Assert.Equal(CpuType.S71500, DeviceCpuMapping.GetCpuTypeFromDeviceName("S7-1500"));
        // Matching tolerates case and separators: s7_200 Smart and S7300 both resolve.
        Assert.Equal(CpuType.S7200Smart, DeviceCpuMapping.GetCpuTypeFromDeviceName("s7_200 Smart"));
        Assert.Equal(CpuType.S7300, DeviceCpuMapping.GetCpuTypeFromDeviceName("S7300"));
        Assert.Throws<ArgumentException>(() => DeviceCpuMapping.GetCpuTypeFromDeviceName("S5-100"));
    }

    [Fact]
    public void UtilsParseOffsets()
    {
        Assert.True(Utils.TryParseOffset("DBX100.5", out var byteOffset, out var bitOffset));
        Assert.Equal((100, 5), (byteOffset, bitOffset));
        Assert.True(Utils.TryParseOffset("12", out byteOffset, out bitOffset));
        Assert.Equal((12, 0), (byteOffset, bitOffset));
        // Bit offsets run from 0 to 7, so 4.8 fails, and a negative byte fails too.
        Assert.False(Utils.TryParseOffset("4.8", out _, out _));
        Assert.False(Utils.TryParseOffset("-1", out _, out _));

        Assert.Equal("12.0", Utils.NormalizeOffset("12", "int"));
        Assert.Equal("12", Utils.NormalizeOffset("12.0", "String"));
        Assert.Equal((4, 2), Utils.SplitOffset("4.2"));
        // SplitOffset needs a dot; a bare byte offset throws.
        Assert.Throws<IndexOutOfRangeException>(() => Utils.SplitOffset("4"));
    }

    [Fact]
    public void UtilsConvertS7StringsAndBigEndianValues()
    {
        // Text is cut to the max length, giving the header 3, 3 and then abc.
        Assert.Equal("\u0003\u0003abc"u8.ToArray(), Utils.ConvertToS7StringByteArray("abcdef", 3));
        Assert.Equal(254, Utils.ConvertToS7StringByteArray("a", 300)[0]);
        // The length byte counts UTF-8 bytes, two for é, after a max header of 254.
        Assert.Equal(new byte[] { 0xFE, 2, 0xC3, 0xA9 }, Utils.GetPLCStringByteArray("é"));
        // Parsing starts at index 1, so the first 9 is skipped and the 2 gives the length.
        Assert.Equal("ab", Utils.ParseS7String([9, 9, 2, (byte)'a', (byte)'b'], 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => Utils.ParseS7String([5, 4, (byte)'a']));

        // Big-endian: 1 * 256 + 2 = 258.
        Assert.Equal(258, Utils.GetShort([1, 2], 0));
        Assert.Equal(256, Utils.GetInt([0, 0, 1, 0], 0));
        Assert.True(Utils.GetBit([0x05], 0, 2));
    }
}
