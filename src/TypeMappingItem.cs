/*
 * Mutable copy of one TypeMap row for editing and display. Changing its properties leaves TypeMap
 * untouched.
 */
using S7.Net;

namespace SolleRa.S7;

/// <summary>
/// 类型映射显示用的东东
/// </summary>
public class TypeMappingItem
{
    public TypeMappingItem((string TiaType, Type CSharpType, VarType VarType, int BitLength) tuple)
    {
        TiaType = tuple.TiaType;
        CSharpType = tuple.CSharpType;
        VarType = tuple.VarType;
        BitLength = tuple.BitLength;
    }

    public string TiaType { get; set; }
    public Type CSharpType { get; set; }
    public VarType VarType { get; set; }
    public int BitLength { get; set; }

    /// <summary>
    /// List controls therefore show the type name.
    /// </summary>
    public override string ToString()
    {
        return TiaType;
    }
}
