/*
 * Maps PLC type names to a CLR type, an S7.Net VarType and a length value through the single table
 * TypeMap. Each lookup takes the first entry whose name matches ignoring case, so "REAL" and
 * "real" both give float and VarType.Real. Unknown names fall back to object with VarType.String,
 * and to a length of 0 in GetTypeLength.
 */
using S7.Net;

namespace SolleRa.S7;

public static class TypeHelper
{
    /// <summary>
    /// 支持从FTCommsIOServer导出的S7_200Smart的数据类型
    /// 另有char[]类型，暂时只做了byte，导出格式是0x20 0x00 0x14 0x00这样的格式。
    /// </summary>
    public static readonly (string TiaType, Type CSharpType, VarType VarType, int BitLength)[] TypeMap =
    [
        ("bool", typeof(bool), VarType.Bit, 1),
        ("byte", typeof(byte), VarType.Byte, 1),
        ("word", typeof(ushort), VarType.Word, 2),
        ("dword", typeof(uint), VarType.DWord, 4),
        ("sint", typeof(sbyte), VarType.Byte, 1),
        ("int", typeof(short), VarType.Int, 2),
        ("dint", typeof(int), VarType.DInt, 4),
        ("usint", typeof(byte), VarType.Byte, 1),
        ("uint", typeof(ushort), VarType.Word, 2),
        ("udint", typeof(uint), VarType.DWord, 4),
        ("real", typeof(float), VarType.Real, 4),
        ("lreal", typeof(double), VarType.LReal, 8),
        ("string", typeof(string), VarType.String, 255),
        ("char", typeof(char), VarType.S7String, 2),
        ("time", typeof(TimeSpan), VarType.Timer, 8),
        ("date", typeof(DateTime), VarType.DateTime, 8),
        ("time_of_day", typeof(TimeSpan), VarType.DateTime, 8),
        ("date_and_time", typeof(DateTime), VarType.DateTimeLong, 8),
        ("char[]", typeof(char), VarType.Byte, 8)
    ];

    /// <summary>
    /// 提供给UI编辑的TypeMap
    /// </summary>
    public static readonly List<TypeMappingItem> TypeMappingItems =
        TypeMap
            .Select(t => new TypeMappingItem(t))
            .ToList();

    public static Type? ConvertTiaTypeToCSharpType(string? tiaType)
    {
        // Null returns null, but an empty string still throws in ConvertTiaTypeToTypes.
        if (tiaType == null) return null;
        return ConvertTiaTypeToTypes(tiaType).CSharpType;
    }

    /// <summary>
    /// Throws for null or empty input.
    /// </summary>
    public static VarType ConvertTiaTypeToVarType(string tiaType)
    {
        return ConvertTiaTypeToTypes(tiaType).VarType;
    }

    public static (Type CSharpType, VarType VarType) ConvertTiaTypeToTypes(string tiaType)
    {
        if (string.IsNullOrEmpty(tiaType))
            throw new ArgumentException("TIA type cannot be null or empty.", nameof(tiaType));

        var type = TypeMap.FirstOrDefault(t =>
            t.TiaType.Equals(tiaType, StringComparison.OrdinalIgnoreCase));

        // No table entry has a null name, so only a miss equals the default tuple.
        if (type == default)
            return (typeof(object), VarType.String); // 默认处理

        return (type.CSharpType, type.VarType);
    }

    public static int GetTypeLength(string type)
    {
        if (string.IsNullOrEmpty(type))
            return 0;

        var lengthMap = TypeMap.FirstOrDefault(t =>
            t.TiaType.Equals(type, StringComparison.OrdinalIgnoreCase));

        // On a miss lengthMap is the default tuple, so BitLength is 0. For example, "dint" gives 4
        // and "foo" gives 0.
        return lengthMap.BitLength;
    }
}
