/*
 * Converts between raw S7 byte buffers and .NET values, and parses address strings. The numeric
 * readers take PLC data with the most significant byte first and reverse the bytes on
 * little-endian hosts before handing them to BitConverter. Each reader checks for null and range
 * first, and throws ArgumentOutOfRangeException when the buffer is too short. The string helpers
 * build or read the S7 layout: a maximum-length header, a current-length header, then the payload,
 * in single-byte form or, for the wide variant, with 16-bit headers and UTF-16 big-endian text.
 * The offset helpers turn text such as "100.5" into byte and bit positions, or normalise it by
 * data type.
 */
using System;
using System.Linq;
using System.Text;

namespace SolleRa.S7
{
    public static class Utils
    {
        /// <summary>
        /// 从字节数组中获取指定字节的特定位的值
        /// （数组的第 (byteOffset + 1) 个字节的第 bitOffset + 1 位）
        /// </summary>
        /// <param name="bytes">包含数据的字节数组</param>
        /// <param name="byteOffset">字节偏移量 (从0开始)</param>
        /// <param name="bitOffset">位偏移量 (从0开始，0表示最低位，7表示最高位)</param>
        /// <returns>布尔值</returns>
        public static Boolean GetBit(byte[] bytes, int byteOffset, int bitOffset)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            if (byteOffset < 0 || byteOffset >= bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(byteOffset), "字节偏移量超出范围。");
            }

            if (bitOffset < 0 || bitOffset > 7) 
            {
                throw new ArgumentOutOfRangeException(nameof(bitOffset), "位偏移量必须在 0 到 7 之间。");
            }

            // Masks a single bit: with bytes[2] = 0x24 and bitOffset 5, 0x24 & 0x20 = 0x20, so
            // true; bitOffset 1 gives 0, so false.
            return (bytes[byteOffset] & (1 << bitOffset)) != 0;
        }

        // 辅助方法，用于处理字节序
        public static Int16 GetShort(byte[] bytes, int startIndex)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            if (startIndex < 0 || startIndex + 2 > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引超出范围或字节数组长度不足以读取一个 Short。");
            }
            if (BitConverter.IsLittleEndian)
            {
                // Swapping the two bytes turns PLC order into host order: {0x01, 0x02} becomes
                // 0x0102 = 258.
                return BitConverter.ToInt16([bytes[startIndex + 1], bytes[startIndex]], 0);
            }
            else
            {
                // On a big-endian host the bytes already match, so they are read in place.
                return BitConverter.ToInt16(bytes, startIndex);
            }
        }

        public static Int32 GetInt(byte[] bytes, int startIndex)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            if (startIndex < 0 || startIndex + 4 > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引超出范围或字节数组长度不足以读取一个 Int。");
            }
            if (BitConverter.IsLittleEndian)
            {
                // The same reversal for four bytes: {0x00, 0x00, 0x01, 0x00} yields 256.
                return BitConverter.ToInt32([bytes[startIndex + 3], bytes[startIndex + 2], bytes[startIndex + 1], bytes[startIndex]], 0);
            }
            else
            {
                return BitConverter.ToInt32(bytes, startIndex);
            }
        }

        public static float GetFloat(byte[] bytes, int startIndex)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            if (startIndex < 0 || startIndex + 4 > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引超出范围或字节数组长度不足以读取一个 Float。");
            }
            if (BitConverter.IsLittleEndian)
            {
                // The four bytes are an IEEE 754 single in PLC order; {0x3F, 0x80, 0x00, 0x00}
                // yields 1.0f.
                return BitConverter.ToSingle([bytes[startIndex + 3], bytes[startIndex + 2], bytes[startIndex + 1], bytes[startIndex]], 0);
            }
            else
            {
                return BitConverter.ToSingle(bytes, startIndex);
            }
        }

        public static double GetDouble(byte[] bytes, int startIndex)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            if (startIndex < 0 || startIndex + 8 > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引超出范围或字节数组长度不足以读取一个 Double。");
            }
            if (BitConverter.IsLittleEndian)
            {
                // Builds a reversed copy of the eight bytes and leaves the input untouched; {0x3F,
                // 0xF0, 0, 0, 0, 0, 0, 0} yields 1.0.
                var reversed = new byte[8];
                for (var i = 0; i < 8; i++)
                    reversed[i] = bytes[startIndex + 7 - i];
                return BitConverter.ToDouble(reversed, 0);
            }
            else
            {
                return BitConverter.ToDouble(bytes, startIndex);
            }
        }


        /// <summary>
        /// 字符串转为字节数组（Siemens字符串格式，首字节为指定的最大长度）
        /// </summary>
        /// <param name="myString"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static byte[] ConvertStringToByteArray(string myString, int length)
        {
            int myLength = length;
            // Encoding.Default is UTF-8 on .NET Core and later, so a non-ASCII character can add
            // several bytes to the payload.
            byte[] arrString = Encoding.Default.GetBytes(myString);
            // The buffer and the current length count the encoded bytes, not the characters.
            int myStringLength = arrString.Length;
            byte[] arr = new byte[myStringLength + 2];
            // Convert.ToByte throws OverflowException when length or the encoded byte count
            // exceeds 255. The maximum-length byte is written as given and is not compared with
            // the payload. Example: "AB" with length 20 gives {20, 2, 0x41, 0x42}.
            arr[0] = Convert.ToByte(myLength);
            arr[1] = Convert.ToByte(myStringLength);
            for (var i = 2; i < arr.Length; i++)
            {
                arr[i] = arrString[i - 2];
            }
            return arr;
        }

        /// <summary>
        /// String转为Byte数组（Siemens字符串格式）
        /// </summary>
        /// <param name="str">带转换的String</param>
        /// <returns></returns>
        public static byte[] GetPLCStringByteArray(string str)
        {
            byte[] strByteArray = Encoding.Default.GetBytes(str);
            // Header is a fixed maximum byte 0xFE (254) followed by the encoded byte count, so the
            // result is always 2 + encoded length bytes.
            strByteArray = new byte[] { 0xfe, Convert.ToByte(strByteArray.Length) }.Concat(strByteArray).ToArray();
            return strByteArray;
        }

        /// <summary>
        /// String转为Byte数组（Siemens字符串格式,没有问号）
        /// </summary>
        /// <param name="str">待转换的String</param>
        /// <returns></returns>
        public static byte[] GetPLCWStringByteArray(string str)
        {
            // Each UTF-16 code unit becomes two bytes, high byte first.
            byte[] strByteArray = Encoding.BigEndianUnicode.GetBytes(str);

            //PLC字符串在起始位置保存最大长度和当前长度
            byte[] maxLengthByteArray = BitConverter.GetBytes((short)508);
            // The current length counts UTF-16 code units, not bytes, and the maximum header is
            // fixed at 508. Example: "AB" yields {0x01, 0xFC, 0x00, 0x02, 0x00, 0x41, 0x00, 0x42}.
            byte[] currLengthByteArray = BitConverter.GetBytes((short)str.Length);
            // BitConverter emits host order, so on a little-endian host the reversal puts the most
            // significant byte first.
            Array.Reverse(maxLengthByteArray);
            Array.Reverse(currLengthByteArray);
            var preBufferByteArray = maxLengthByteArray.Concat(currLengthByteArray).ToArray();

            //形成完整的buffer
            strByteArray = preBufferByteArray.Concat(strByteArray).ToArray();
            return strByteArray;
        }

        /// <summary>
        /// 获取偏移量, int 类型的 Byte 偏移量和 Bit 偏移量
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static (int, int) SplitOffset(string offset)
        {
            // Expects a byte part and a bit part: "10.3" gives (10, 3). Text without a dot throws
            // IndexOutOfRangeException, and non-numeric parts throw FormatException.
            string[] offsets = offset.Split('.');

            return (int.Parse(offsets[0]), int.Parse(offsets[1]));
        }



        /// <summary>
        /// 转换 C# 字符串 (从控制台输入) 为 S7 STRING 类型 (非 Unicode) 的字节数组。
        /// </summary>
        /// <param name="sourceString">源 C# 字符串。</param>
        /// <param name="maxLength">S7 STRING 变量允许的最大字符数 (例如，1-254)。</param>
        /// <returns>包含 S7 STRING 数据的字节数组，准备写入 PLC。</returns>
        /// <exception cref="ArgumentNullException">如果 sourceString 为 null。</exception>
        /// <exception cref="ArgumentException">如果 maxLength 为负数。</exception>
        public static byte[] ConvertToS7StringByteArray(string sourceString, int maxLength)
        {
            ArgumentNullException.ThrowIfNull(sourceString);

            if (maxLength < 0)
            {
                throw new ArgumentException("最大长度不能为负数。", nameof(maxLength));
            }

            // The header is one byte, so larger limits are clamped. A maxLength of 0 is accepted
            // and yields {0, 0} with no payload.
            if (maxLength > 254)
            { // 强制 maxLength 字段的值不超过254
                maxLength = 254;
            }

            // S7 字符串使用单字节编码 (通常为ASCII或Latin-1)
            byte[] s7PayloadBytes = System.Text.Encoding.ASCII.GetBytes(sourceString);

            // ASCII encoding writes one byte per representable character and substitutes '?' for
            // characters outside 0x00 to 0x7F.
            int actualLength = s7PayloadBytes.Length;
            // 如果实际长度超过最大长度，则截断
            if (actualLength > maxLength)
            {
                // Example: "HELLO" with maxLength 3 gives {3, 3, 'H', 'E', 'L'}; with maxLength 10
                // it gives {10, 5} followed by the five letters.
                actualLength = maxLength;
            }

            // 构建完整的 S7 STRING 字节数组
            byte[] resultBytes = new byte[2 + actualLength];

            resultBytes[0] = (byte)maxLength;    // S7 字符串的第一个字节是定义的最大长度
            resultBytes[1] = (byte)actualLength; // S7 字符串的第二个字节是当前实际长度

            // Copies only actualLength bytes, which drops the tail of a truncated payload.
            System.Buffer.BlockCopy(s7PayloadBytes, 0, resultBytes, 2, actualLength);

            return resultBytes;
        }

        /// <summary>
        /// 解析从 PLC 读取的 S7 字符串字节数组为 C# 字符串。
        /// </summary>
        /// <param name="s7Bytes">从 PLC 读取的 S7 字符串的原始字节数组。</param>
        /// <param name="startIndex">S7 字符串在字节数组中的起始索引 (默认为0)。</param>
        /// <returns>解析得到的 C# 字符串。</returns>
        /// <exception cref="ArgumentNullException">如果 s7Bytes 为 null。</exception>
        /// <exception cref="ArgumentOutOfRangeException">如果起始索引或实际长度无效。</exception>
        public static string ParseS7String(byte[] s7Bytes, int startIndex = 0)
        {
            ArgumentNullException.ThrowIfNull(s7Bytes);
            if (startIndex < 0 || startIndex + 2 > s7Bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引无效或字节数组长度不足以解析S7字符串头部。");
            }

            // The first header byte, the declared maximum, is skipped; only the current length
            // decides how many bytes are decoded.
            byte s7RealLength = s7Bytes[startIndex + 1]; // S7 字符串的实际有效长度

            // Rejects a header whose current length runs past the buffer: the 4-byte array {10, 5,
            // 'A', 'B'} throws, whereas {10, 2, 'A', 'B'} returns "AB".
            if (startIndex + 2 + s7RealLength > s7Bytes.Length)
            {
                throw new ArgumentOutOfRangeException("actualLength", "S7字符串的实际长度超出了字节数组的边界。");
            }

            return System.Text.Encoding.ASCII.GetString(s7Bytes, startIndex + 2, s7RealLength);
        }


        /// <summary>
        /// 尝试解析偏移量字符串 (例如 "DBX100.5" 或 "100.5")
        /// </summary>
        /// <param name="offsetString">偏移量 (字节.b)</param>
        /// <param name="byteOffset">解析后的字节偏移量</param>
        /// <param name="bitOffset">解析后的位偏移量 (0-7)</param>
        /// <returns>如果解析成功则为 true，否则为 false</returns>
        public static bool TryParseOffset(string offsetString, out int byteOffset, out int bitOffset)
        {
            byteOffset = 0;
            bitOffset = 0; // 默认位偏移为0，如果用户只提供了byte

            // Null, empty or blank input fails with both outputs left at 0.
            if (string.IsNullOrWhiteSpace(offsetString)) return false;

            string tempOffset = offsetString.Trim();

            // 移除 DBX 前缀，如果存在
            // 例如: DBX100.5 -> 100.5
            if (tempOffset.Length > 3 && tempOffset[..3].Equals("DBX", StringComparison.OrdinalIgnoreCase) && char.IsDigit(tempOffset[3]))
            {
                tempOffset = tempOffset[3..];
            }

            string[] parts = tempOffset.Split('.');

            // A missing bit part is allowed, so "100" succeeds as (100, 0); a negative byte such
            // as "-1.0" fails.
            if (!int.TryParse(parts[0], out byteOffset) || byteOffset < 0)
            {
                byteOffset = 0; // 重置
                return false;
            }

            if (parts.Length > 1)
            {
                // A bit outside 0 to 7 fails, but byteOffset keeps its parsed value, so "12.9"
                // returns false with byteOffset 12.
                if (!int.TryParse(parts[1], out bitOffset) || bitOffset < 0 || bitOffset > 7)
                {
                    bitOffset = 0; // 重置
                    return false;
                }
            }
            // else bitOffset 保持默认的 0

            return true;
        }


        /// <summary>
        /// 字符串偏移只取点前部分,其他类型不变
        /// </summary>
        public static string NormalizeOffset(string offset, bool isStringType)
        {
            // Null or blank input is returned as given, without normalisation.
            if (string.IsNullOrWhiteSpace(offset)) 
                return offset;

            var trimmed = offset.Trim();
            
            if (isStringType)
            {
                // 字符串类型：只取点前部分
                var dotIndex = trimmed.IndexOf('.');
                // A dot at index 0 is not treated as a separator, so ".5" is returned whole, while
                // "10.0" becomes "10".
                if (dotIndex > 0)
                {
                    return trimmed[..dotIndex];
                }
                return trimmed;
            }
            else
            {
                // 非字符串类型：如果没有点，补充".0"
                if (!trimmed.Contains('.'))
                {
                    // Example: "10" becomes "10.0", and "10.3" passes through unchanged.
                    return trimmed + ".0";
                }
                return trimmed;
            }
        }

        /// <summary>
        /// 根据TIA类型和地址格式智能判断并规范化偏移
        /// </summary>
        public static string NormalizeOffset(string offset, string tiaType)
        {
            // Classifies the type name with IsStringType, then delegates to the bool overload.
            return NormalizeOffset(offset, IsStringType(tiaType));
        }

        /// <summary>
        /// 判断TIA类型是否为字符串类型
        /// </summary>
        public static bool IsStringType(string tiaType)
        {
            if (string.IsNullOrWhiteSpace(tiaType))
                return false;

            // Matches case-insensitively and only on whole names, so "STRING" counts as a string
            // type but "String[20]" does not.
            return tiaType.Equals("string", StringComparison.OrdinalIgnoreCase) ||
                   tiaType.Equals("char[]", StringComparison.OrdinalIgnoreCase) ||
                   tiaType.Equals("chararray", StringComparison.OrdinalIgnoreCase);
        }

        public static UInt16 GetUShort(byte[] bytes, int startIndex)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            if (startIndex < 0 || startIndex + 2 > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引超出范围或字节数组长度不足以读取一个 UShort。");
            }
            if (BitConverter.IsLittleEndian)
            {
                // Unsigned counterpart of GetShort: {0xFF, 0xFE} yields 65534, not a negative
                // number.
                return BitConverter.ToUInt16([bytes[startIndex + 1], bytes[startIndex]], 0);
            }
            else
            {
                return BitConverter.ToUInt16(bytes, startIndex);
            }
        }

        public static UInt32 GetUInt(byte[] bytes, int startIndex)
        {
            ArgumentNullException.ThrowIfNull(bytes);
            if (startIndex < 0 || startIndex + 4 > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(startIndex), "起始索引超出范围或字节数组长度不足以读取一个 UInt。");
            }
            if (BitConverter.IsLittleEndian)
            {
                // A four-byte unsigned read with the same reversal: {0x80, 0, 0, 0} yields
                // 2147483648.
                return BitConverter.ToUInt32([bytes[startIndex + 3], bytes[startIndex + 2], bytes[startIndex + 1], bytes[startIndex]], 0);
            }
            else
            {
                return BitConverter.ToUInt32(bytes, startIndex);
            }
        }


    }
}
