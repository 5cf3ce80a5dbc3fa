/*
 * Keeps a toggling heartbeat bit alive on a PLC. Each S7Plc instance gets one thread-pool timer,
 * held in a shared concurrent dictionary. Starting immediately and then every 500 ms, the timer
 * writes the bit, reads it back and passes the read value to an optional callback.
 * DisposeHeartbeat stops that instance's timer and removes it from the dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SolleRa.S7.Extensions
{
    public static class HeartbeatExtension
    {

        /// <summary>
        /// 心跳回调的委托
        /// </summary>
        /// <param name="currentStatus">True为亮灯，False为未亮灯</param>
        public delegate void HeartbeatCallback(Boolean currentStatus);

        /// <summary>
        /// 开启心跳
        /// </summary>
        /// <param name="plc">PLC实例</param>
        /// <param name="heartbeatNode">心跳DB</param>
        /// <param name="cb">回调方法</param>
        public static void UseHeartbeat(this S7Plc plc, S7PlcNode heartbeatNode, HeartbeatCallback? cb = null)
        {
            // The timer closure captures this, so each UseHeartbeat call has its own toggle state
            // that persists between ticks.
            Boolean currentHeartbeat = false;

            // 获取或创建定时器
            Timer? timer = Timers.TryGetValue(plc, out var existingTimer) ? existingTimer : null;
            // 如果存在旧的定时器，先安全地释放
            timer?.Dispose();

            // 创建新的定时器
            timer = new Timer(state =>
            {
                // While the PLC is disconnected or not running, nothing is written and the
                // callback receives false on every tick.
                if (!plc.IsConnected || !plc.IsRunning)
                {
                    cb?.Invoke(false);
                    return;
                }

                try
                {
                    plc.WriteBool(heartbeatNode.Db, heartbeatNode.Offset, currentHeartbeat);

                    var status = plc.ReadBool(heartbeatNode.Db, heartbeatNode.Offset);
                    // The next write is the inverse of what was read, so the bit alternates:
                    // reading true leads to writing false on the next tick.
                    currentHeartbeat = !status;
                    cb?.Invoke(status);
                }
                catch (Exception e)
                {
                    Console.WriteLine("执行心跳异常" + e.Message);
                    cb?.Invoke(false);
                }
            }, null, 0, 500);

            // This replaces any earlier entry, so calling UseHeartbeat again for the same PLC
            // leaves only one timer running.
            Timers[plc] = timer; // 保存定时器实例
        }


        public static void DisposeHeartbeat(this S7Plc plc)
        {
            if (Timers.TryRemove(plc, out var timer))
            {
                timer.Dispose();
            }
        }

        private static ConcurrentDictionary<S7Plc, Timer> Timers { get; } = new ConcurrentDictionary<S7Plc, Timer>();
    }
}
