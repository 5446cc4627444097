/*
 * Holds four shared performance counters, for whole-machine and own-process CPU and memory, each
 * created once with HistoryLength passed in. Each accessor takes a new sample before returning the
 * same counter instance, so every call adds to state that all callers share. GetUsage samples all
 * four in a fixed order.
 */
using System;

namespace Valvarel.RemoteAdministrator.Diagnostics
{
    public class SystemInfo
    {
        private const Int32 HistoryLength = 30;

        private static readonly PerformanceCounter _globalCpuUsageCounter;
        private static readonly PerformanceCounter _globalMemoryUsageCounter;
        private static readonly PerformanceCounter _processCpuUsageCounter;
        private static readonly PerformanceCounter _processMemoryUsageCounter;
        /// <summary>
        /// The static constructor runs once, before first use, so every caller works with these
        /// same four instances.
        /// </summary>
        static SystemInfo()
        {
            _globalCpuUsageCounter = new GlobalCpuUsageCounter(HistoryLength);
            _globalMemoryUsageCounter = new GlobalMemoryUsageCounter(HistoryLength);
            _processCpuUsageCounter = new ProcessCpuUsageCounter(HistoryLength);
            _processMemoryUsageCounter = new ProcessMemoryUsageCounter(HistoryLength);
        }

        public static PerformanceCounter GlobalCpuUsageCounter()
        {
            _globalCpuUsageCounter.NextSample();
            return _globalCpuUsageCounter;
        }

        public static PerformanceCounter GlobalMemoryUsageCounter()
        {
            _globalMemoryUsageCounter.NextSample();
            return _globalMemoryUsageCounter;
        }

        public static PerformanceCounter ProcessCpuUsageCounter()
        {
            _processCpuUsageCounter.NextSample();
            return _processCpuUsageCounter;
        }

        public static PerformanceCounter ProcessMemoryUsageCounter()
        {
            _processMemoryUsageCounter.NextSample();
            return _processMemoryUsageCounter;
        }

        /// <summary>
        /// Takes one sample from each counter, memory before CPU, and returns nothing.
        /// </summary>
        public static void GetUsage()
        {
            GlobalMemoryUsageCounter();
            ProcessMemoryUsageCounter();
            GlobalCpuUsageCounter();
            ProcessCpuUsageCounter();
        }
    }
}
