/*
 * Maps a PLC model name from configuration to an S7.Net CpuType. It drops '-', '_' and spaces,
 * upper-cases the rest, then matches one of six fixed names; any other name throws
 * ArgumentException.
 */
using S7.Net;

namespace SolleRa.S7;

/// <summary>
/// 把配置里的PLC型号名称 (如 "S7-1500") 转换为 CpuType，忽略大小写、'-'、'_' 和空格
/// </summary>
public static class DeviceCpuMapping
{
    public static CpuType GetCpuTypeFromDeviceName(string deviceName)
    {
        // A null name becomes empty and so throws. For example, "s7-200 smart" becomes
        // "S7200SMART", which gives S7200Smart.
        var name = string.Concat((deviceName ?? string.Empty).Where(c => c is not ('-' or '_' or ' '))).ToUpperInvariant();
        return name switch
        {
            "S7200" => CpuType.S7200,
            "S7200SMART" => CpuType.S7200Smart,
            "S7300" => CpuType.S7300,
            "S7400" => CpuType.S7400,
            "S71200" => CpuType.S71200,
            "S71500" => CpuType.S71500,
            _ => throw new ArgumentException($"不支持的PLC类型: {deviceName}", nameof(deviceName))
        };
    }
}
