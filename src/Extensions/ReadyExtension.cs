/*
 * Writes a ready flag bit to the PLC, addressed either by a node or by a key looked up in the
 * PLC's configuration. Both overloads do nothing while the PLC is disconnected, and they log write
 * failures to the console instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SolleRa.S7.Extensions
{
    public static class ReadyExtension
    {


        public static void SetReadyStatus(this S7Plc plc, S7PlcNode readyNode, Boolean flag = true)
        {
            if (!plc.IsConnected)
                return;

            try
            {
                plc.WriteBool(readyNode.Db, readyNode.Offset, flag);
            }
            catch (Exception e)
            {
                Console.WriteLine("设置就绪状态异常" + e.Message);
            }
        }


        public static void SetReadyStatus(this S7Plc plc, String readyNodeKey, Boolean flag = true)
        {
            if (!plc.IsConnected)
                return;

            // The lookup sits outside the try block, so an exception from GetNode reaches the
            // caller instead of being logged.
            var readyNode = plc.Config.GetNode(readyNodeKey);
            try
            {
                plc.WriteBool(readyNode.Db, readyNode.Offset, flag);
            }
            catch (Exception e)
            {
                Console.WriteLine("设置就绪状态异常" + e.Message);
            }
        }



        private static ConcurrentDictionary<S7Plc, Timer> Timers { get; } = new ConcurrentDictionary<S7Plc, Timer>();

        private static ConcurrentDictionary<S7Plc, Boolean> Flags { get; } = new ConcurrentDictionary<S7Plc, Boolean>();
    }
}
