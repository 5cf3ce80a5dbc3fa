// Stand-in for the S7netplus package (namespace S7.Net.Types), which is not served here: lays a
// class's public fields out as an S7 structure and fills a new instance from PLC bytes.
using System.Buffers.Binary;
using System.Reflection;

namespace S7.Net.Types;

public static class Struct
{
    /// <summary>
    /// Bytes the structure takes: consecutive bools are the bits of one byte, a byte takes one
    /// byte, every other field starts on an even byte.
    /// </summary>
    public static int GetStructSize(Type structType) => Layout(structType).Size;

    public static object FromBytes(Type structType, byte[] bytes)
    {
        var instance = Activator.CreateInstance(structType)!;
        foreach (var (field, start, bit) in Layout(structType).Fields)
        {
            var span = bytes.AsSpan(start);
            field.SetValue(instance, Type.GetTypeCode(field.FieldType) switch
            {
                TypeCode.Boolean => (object)((span[0] & 1 << bit) != 0),
                TypeCode.Byte => span[0],
                TypeCode.SByte => (sbyte)span[0],
                TypeCode.Int16 => BinaryPrimitives.ReadInt16BigEndian(span),
                TypeCode.UInt16 => BinaryPrimitives.ReadUInt16BigEndian(span),
                TypeCode.Int32 => BinaryPrimitives.ReadInt32BigEndian(span),
                TypeCode.UInt32 => BinaryPrimitives.ReadUInt32BigEndian(span),
                TypeCode.Single => BinaryPrimitives.ReadSingleBigEndian(span),
                _ => BinaryPrimitives.ReadDoubleBigEndian(span)
            });
        }
        return instance;
    }

    private static (List<(FieldInfo Field, int Start, int Bit)> Fields, int Size) Layout(Type structType)
    {
        var fields = new List<(FieldInfo, int, int)>();
        // bit > 0 while a byte of bools is open at offset.
        int offset = 0, bit = 0;
        foreach (var field in structType.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (field.FieldType == typeof(bool))
            {
                fields.Add((field, offset, bit));
                if (++bit == 8) (offset, bit) = (offset + 1, 0);
                continue;
            }
            if (bit > 0) (offset, bit) = (offset + 1, 0);

            var size = Type.GetTypeCode(field.FieldType) switch
            {
                TypeCode.Byte or TypeCode.SByte => 1,
                TypeCode.Int16 or TypeCode.UInt16 => 2,
                TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Single => 4,
                TypeCode.Double => 8,
                _ => throw new PlcException(ErrorCode.WrongVarFormat, $"Field {field.Name} of type {field.FieldType} has no S7 layout.")
            };
            if (size > 1 && offset % 2 == 1) offset++;
            fields.Add((field, offset, 0));
            offset += size;
        }
        return (fields, bit > 0 ? offset + 1 : offset);
    }
}
