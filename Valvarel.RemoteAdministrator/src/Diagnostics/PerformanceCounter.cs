/*
 * Base for sampled counters. Subclasses supply GetNextSample, and NextSample stores each result in
 * a fixed-length sliding history that GetValues copies out under a lock.
 */
using System.Collections.Generic;

namespace Valvarel.RemoteAdministrator.Diagnostics
{
    public abstract class PerformanceCounter
    {
        private readonly int _historyLength;
        private readonly List<double> _values;
        private readonly object _lock = new object();

        /// <summary>
        /// Prefilling with zeros makes GetValues return historyLength values from the first call.
        /// </summary>
        public PerformanceCounter(int historyLength)
        {
            _historyLength = historyLength;
            _values = new List<double>();
            for (var i = 0; i < _historyLength; i++)
                _values.Add(0);
        }

        protected abstract double GetNextSample();

        public double NextSample()
        {
            // The sample is taken outside the lock and only the list update is guarded, so a slow
            // sample does not block readers.
            var value = GetNextSample();
            Add(value);
            return value;
        }

        public double[] GetValues()
        {
            lock (_lock)
            {
                return _values.ToArray();
            }
        }

        private void Add(double value)
        {
            lock (_lock)
            {
                _values.Add(value);
                // The oldest value drops out; with a history of 3 holding 0, 0, 5, adding 7 gives
                // 0, 5, 7.
                if (_values.Count > _historyLength)
                    _values.RemoveAt(0);
            }
        }
    }
}
