/*
 * Samples machine-wide processor usage as a percentage through one PDH query, opened in the
 * constructor and reused for every sample fed into the PerformanceCounter history. A sample
 * collects the query again and reads the counter formatted as a double.
 */
using Valvarel.RemoteAdministrator.Native;
using System;

namespace Valvarel.RemoteAdministrator.Diagnostics
{
    public class GlobalCpuUsageCounter : PerformanceCounter
    {
        /// <summary>
        /// Set only when opening the query, adding the counter and the first collection all
        /// succeed.
        /// </summary>
        private bool _isAvailable;
        private Pdh.PdhQueryHandle _hQuery;
        private Pdh.PdhCounterHandle _hCounterCpu;

        public GlobalCpuUsageCounter(int historyLength)
            : base(historyLength)
        {
            var status = Pdh.PdhOpenQuery(null, IntPtr.Zero, out _hQuery);
            if (status == Pdh.PDH_STATUS.PDH_CSTATUS_VALID_DATA)
            {
                // The English counter path makes the lookup independent of the system display
                // language.
                status = Pdh.PdhAddEnglishCounter(_hQuery, "\\Processor(_Total)\\% Processor Time", IntPtr.Zero, out _hCounterCpu);
                if (status == Pdh.PDH_STATUS.PDH_CSTATUS_VALID_DATA)
                {
                    // The processor-time counter is a rate, so a first collection is taken here;
                    // each later sample then covers the time since the previous collection.
                    status = Pdh.PdhCollectQueryData(_hQuery);
                    if (status == Pdh.PDH_STATUS.PDH_CSTATUS_VALID_DATA)
                    {
                        _isAvailable = true;
                    }
                }
            }
        }

        protected override double GetNextSample()
        {
            var status = Pdh.PdhCollectQueryData(_hQuery);
            if (status == Pdh.PDH_STATUS.PDH_CSTATUS_VALID_DATA)
            {
                status = Pdh.PdhGetFormattedCounterValue(_hCounterCpu, Pdh.PdhFormat.PDH_FMT_DOUBLE, IntPtr.Zero, out Pdh.PDH_FMT_COUNTERVALUE counterValue);
                if (status == Pdh.PDH_STATUS.PDH_CSTATUS_VALID_DATA)
                {
                    return counterValue.doubleValue;
                }
            }

            // Any failed PDH call yields 0, which the history stores like a real reading.
            return 0;
        }
    }
}
