/*
 * Measures this process's share of all processor time between two consecutive samples. It compares
 * the change in the process's processor time with the change in system-wide kernel plus user time,
 * then keeps both readings for the next call.
 */
using Valvarel.RemoteAdministrator.Native;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices.ComTypes;

namespace Valvarel.RemoteAdministrator.Diagnostics
{
    public class ProcessCpuUsageCounter : PerformanceCounter
    {
        /// <summary>
        /// Both start at zero, so the first sample divides the process's whole processor time by
        /// the system's accumulated time.
        /// </summary>
        private TimeSpan _prevTotalTimes;
        private TimeSpan _prevProcessTimes;

        public ProcessCpuUsageCounter(int historyLength)
            : base(historyLength)
        {
            _prevTotalTimes = TimeSpan.Zero;
            _prevProcessTimes = TimeSpan.Zero;
        }

        static TimeSpan GetSystemTimes()
        {
            if (Kernel32.GetSystemTimes(out FILETIME idleFileTime, out FILETIME kernelFileTime, out FILETIME userFileTime))
            {
                // FILETIME splits a count of 100-nanosecond units into two 32-bit halves, and that
                // unit is the same as a TimeSpan tick. The low half is cast to uint first so its
                // sign bit is not spread over the high half.
                long kernelTicks = ((long)kernelFileTime.dwHighDateTime << 32) | (long)(uint)kernelFileTime.dwLowDateTime;
                long userTicks = ((long)userFileTime.dwHighDateTime << 32) | (long)(uint)userFileTime.dwLowDateTime;
                // System kernel time includes idle time, so kernel plus user covers all processor
                // time across every core.
                return TimeSpan.FromTicks(kernelTicks + userTicks);
            }

            return TimeSpan.Zero;
        }

        protected override double GetNextSample()
        {
            var totalTimes = GetSystemTimes();

            var process = Process.GetCurrentProcess();
            var processTimes = process.TotalProcessorTime;

            var processTicks = (processTimes - _prevProcessTimes).Ticks;
            var totalTicks = (totalTimes - _prevTotalTimes).Ticks;

            // For example, 2,000,000 process ticks over 40,000,000 total ticks gives 5.0; the
            // clamp then keeps the result within 0 to 100.
            var usage = 100.0 * ((double)processTicks / (double)totalTicks);
            usage = Math.Min(Math.Max(usage, 0), 100);

            _prevProcessTimes = processTimes;
            _prevTotalTimes = totalTimes;

            return usage;
        }
    }
}
