using System;

namespace SolleRa.S7
{
    /// <summary>
    /// 定义字符串写入操作的长度处理模式。
    /// </summary>
    public enum StringWriteLengthMode
    {
        /// <summary>
        /// 自动模式。根据PLC中定义的最大长度进行处理：
        /// - 截断：如果输入文本过长，自动截断。
        /// - 填充：如果输入文本较短，自动填充空格以覆盖原有数据。
        /// </summary>
        Auto,
        /// <summary>
        /// 仅截断模式。仅当输入文本超过PLC定义的最大长度时进行截断，短文本不处理。
        /// </summary>
        Truncate,
        /// <summary>
        /// 仅补齐模式。仅当输入文本短于PLC定义的最大长度时进行填充，长文本不处理。
        /// </summary>
        Pad
    }

}
