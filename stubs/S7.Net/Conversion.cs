// Stand-in for the S7netplus package (namespace S7.Net), which is not served here: bit-pattern
// reinterpretations between the raw words a PLC returns and typed values.
namespace S7.Net;

public static class Conversion
{
    public static float ConvertToFloat(this uint input) => BitConverter.UInt32BitsToSingle(input);

    public static int ConvertToInt(this uint input) => unchecked((int)input);

    public static short ConvertToShort(this ushort input) => unchecked((short)input);

    public static uint ConvertToUInt(this int input) => unchecked((uint)input);

    public static uint ConvertToUInt(this float input) => BitConverter.SingleToUInt32Bits(input);

    public static ushort ConvertToUshort(this short input) => unchecked((ushort)input);
}
