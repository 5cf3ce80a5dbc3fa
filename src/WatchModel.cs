/*
 * Extends a PLC node description with a list of callbacks, a refresh interval defaulting to 100,
 * and a flag, true by default, for ignoring values that have not changed.
 */
using System;
using System.Collections.Generic;

namespace SolleRa.S7
{
    /// <summary>
    /// 监控S7节点的模型
    /// </summary>
    public class WatchModel : S7PlcNode
    {
        public delegate void WatchCallbackDelegate<in T>(T o);


        /// <summary>
        /// Starts the callback list with cb; further callbacks can be added to Callbacks later.
        /// </summary>
        public WatchModel(String offset, String type, WatchCallbackDelegate<Object> cb)
        {
            Callbacks = new List<WatchCallbackDelegate<object>>();
            Type = type;
            Offset = offset;

            Callbacks.Add(cb);
        }


        /// <summary>
        /// Leaves Offset and Type unset and the callback list empty.
        /// </summary>
        public WatchModel()
        {
            Callbacks = new List<WatchCallbackDelegate<object>>();
        }


        /// <summary>
        /// 忽略相同值
        /// </summary>
        public Boolean IgnoreSame { get; set; } = true;


        /// <summary>
        /// 刷新时间
        /// </summary>
        public Int32 Interval { get; set; } = 100;


        /// <summary>
        /// 回调方法集
        /// </summary>
        public List<WatchCallbackDelegate<Object>> Callbacks = new List<WatchCallbackDelegate<object>>();
    }

}
