/*
 * Records the current process's working set in bytes rather than a percentage, so its history
 * holds byte counts.
 */
using System.Diagnostics;

namespace Valvarel.RemoteAdministrator.Diagnostics
{
    public class ProcessMemoryUsageCounter : PerformanceCounter
    {
        public ProcessMemoryUsageCounter(int historyLength)
            : base(historyLength)
        {
        }

        protected override double GetNextSample()
        {
            var process = Process.GetCurrentProcess();
            return process.WorkingSet64;
        }
    }
}
