// Replacement for the Windows performance APIs (pdh.dll and kernel32.dll) that the console's
// diagnostics call: the same figures, read from Linux's /proc. Only the members that the
// diagnostics call are here.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Valvarel.RemoteAdministrator.Native
{
    /// <summary>
    /// /proc/stat's first line: CPU time in jiffies (1/100 s) since boot.
    /// </summary>
    internal static class ProcStat
    {
        public static bool TryRead(out long idle, out long kernel, out long user)
        {
            idle = kernel = user = 0;
            try
            {
                var cpu = File.ReadLines("/proc/stat").First(l => l.StartsWith("cpu "))
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
                // user nice system idle iowait irq softirq steal
                user = cpu[0] + cpu[1];
                idle = cpu[3] + (cpu.Length > 4 ? cpu[4] : 0);
                // As on Windows, kernel time includes idle time.
                kernel = cpu[2] + idle + cpu.Skip(5).Take(3).Sum();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class Pdh
    {
        public enum PDH_STATUS : uint
        {
            PDH_CSTATUS_VALID_DATA = 0x00000000,
            PDH_CSTATUS_NO_COUNTER = 0xC0000BB9,
            PDH_NO_DATA = 0x800007D5,
        }

        public enum PdhFormat : uint
        {
            PDH_FMT_DOUBLE = 0x00000200,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PDH_FMT_COUNTERVALUE
        {
            public uint CStatus;
            public double doubleValue;
        }

        public sealed class PdhQueryHandle
        {
            internal PdhCounterHandle Counter;
        }

        /// <summary>
        /// The processor-time counter: the busy share of CPU time between the last two
        /// collections.
        /// </summary>
        public sealed class PdhCounterHandle
        {
            internal long? LastBusy, LastTotal;
            internal double? Value;

            internal void Collect()
            {
                if (!ProcStat.TryRead(out var idle, out var kernel, out var user))
                {
                    return;
                }

                long total = kernel + user, busy = total - idle;
                if (LastTotal.HasValue && total > LastTotal)
                {
                    Value = 100.0 * (busy - LastBusy.Value) / (total - LastTotal.Value);
                }

                LastBusy = busy;
                LastTotal = total;
            }
        }

        public static PDH_STATUS PdhOpenQuery(string dataSource, IntPtr userData, out PdhQueryHandle query)
        {
            query = new PdhQueryHandle();
            return PDH_STATUS.PDH_CSTATUS_VALID_DATA;
        }

        public static PDH_STATUS PdhAddEnglishCounter(PdhQueryHandle query, string counterPath, IntPtr userData, out PdhCounterHandle counter)
        {
            counter = null;
            if (!string.Equals(counterPath, "\\Processor(_Total)\\% Processor Time", StringComparison.OrdinalIgnoreCase)
                || !File.Exists("/proc/stat"))
            {
                return PDH_STATUS.PDH_CSTATUS_NO_COUNTER;
            }

            counter = query.Counter = new PdhCounterHandle();
            return PDH_STATUS.PDH_CSTATUS_VALID_DATA;
        }

        public static PDH_STATUS PdhCollectQueryData(PdhQueryHandle query)
        {
            if (query?.Counter == null)
            {
                return PDH_STATUS.PDH_NO_DATA;
            }

            query.Counter.Collect();
            return PDH_STATUS.PDH_CSTATUS_VALID_DATA;
        }

        public static PDH_STATUS PdhGetFormattedCounterValue(PdhCounterHandle counter, PdhFormat format, IntPtr type, out PDH_FMT_COUNTERVALUE value)
        {
            value = default;
            if (counter?.Value == null)
            {
                return PDH_STATUS.PDH_NO_DATA;
            }

            value.doubleValue = counter.Value.Value;
            return PDH_STATUS.PDH_CSTATUS_VALID_DATA;
        }
    }

    public static class Kernel32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// Physical memory from /proc/meminfo; the load is the used share in percent.
        /// </summary>
        public static bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status)
        {
            try
            {
                var info = File.ReadLines("/proc/meminfo")
                    .Select(l => l.Split(':'))
                    .ToDictionary(p => p[0], p => ulong.Parse(p[1].Trim().Split(' ')[0]) * 1024);
                status.ullTotalPhys = info["MemTotal"];
                status.ullAvailPhys = info["MemAvailable"];
                status.ullTotalPageFile = info["MemTotal"] + info.GetValueOrDefault("SwapTotal");
                status.ullAvailPageFile = info["MemAvailable"] + info.GetValueOrDefault("SwapFree");
                status.dwMemoryLoad = (uint)Math.Round(100.0 * (status.ullTotalPhys - status.ullAvailPhys) / status.ullTotalPhys);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// CPU times since boot from /proc/stat, in 100-nanosecond units; kernel time includes
        /// idle time.
        /// </summary>
        public static bool GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime)
        {
            var ok = ProcStat.TryRead(out var idle, out var kernel, out var user);
            idleTime = ToFileTime(idle);
            kernelTime = ToFileTime(kernel);
            userTime = ToFileTime(user);
            return ok;
        }

        private static FILETIME ToFileTime(long jiffies)
        {
            var ticks = jiffies * (TimeSpan.TicksPerSecond / 100);
            return new FILETIME { dwHighDateTime = (int)(ticks >> 32), dwLowDateTime = (int)(ticks & 0xFFFFFFFF) };
        }
    }
}
