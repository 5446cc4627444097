/*
 * Samples the percentage of physical memory in use machine-wide through GlobalMemoryStatusEx,
 * reusing one status structure on every call.
 */
using Valvarel.RemoteAdministrator.Native;
using System.Runtime.InteropServices;

namespace Valvarel.RemoteAdministrator.Diagnostics
{
    public class GlobalMemoryUsageCounter : PerformanceCounter
    {
        private Kernel32.MEMORYSTATUSEX _memStat;

        public GlobalMemoryUsageCounter(int historyLength)
            : base(historyLength)
        {
            // GlobalMemoryStatusEx requires dwLength to hold the structure size before the call.
            _memStat = new Kernel32.MEMORYSTATUSEX
            {
                dwLength = (uint)Marshal.SizeOf(typeof(Kernel32.MEMORYSTATUSEX))
            };
        }

        protected override double GetNextSample()
        {
            if (Kernel32.GlobalMemoryStatusEx(ref _memStat))
            {
                return _memStat.dwMemoryLoad;
            }

            // A failed call is recorded as 0.
            return 0;
        }
    }
}
