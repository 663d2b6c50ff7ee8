using System;
using System.Diagnostics;
using System.Threading;

namespace RALMEDEX.DASLib.Utility
{
    /// <summary>
    /// Waits on a handle, and stops early when a condition comes to hold.
    /// </summary>
    public static class WaitWithCondition
    {
        private const int CheckIntervalMs = 10;

        /// <summary>
        /// Thrown by Wait when the condition holds before the handle is signaled.
        /// </summary>
        public class ConditionMetException : System.ApplicationException
        {
        }

        /// <summary>
        /// True when the handle is signaled within timeoutMs, false when the timeout passes.
        /// Throws ConditionMetException as soon as the condition holds, checked every few ms; a
        /// handle that is already signaled wins. A timeoutMs of Timeout.Infinite never times out.
        /// </summary>
        public static bool Wait(WaitHandle handle, int timeoutMs, Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!handle.WaitOne(timeoutMs == Timeout.Infinite ? CheckIntervalMs : Math.Max(0, Math.Min(CheckIntervalMs, timeoutMs - (int)watch.ElapsedMilliseconds))))
            {
                if (condition())
                {
                    throw new ConditionMetException();
                }
                if (timeoutMs != Timeout.Infinite && watch.ElapsedMilliseconds >= timeoutMs)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
