/*
 * Two throttles for tight loops. TimeChecker returns true at most once per interval of elapsed
 * stopwatch time. GCCountChecker, on every MaxCount-th call, returns true if the generation-0
 * collection count has changed since its last look.
 */
using System;
using System.Diagnostics;

namespace kid {
    /// <summary>
    /// ループ等で，高速に何かする時に，定期的に見る時間. 
    /// </summary>
    public class TimeChecker {
        private Stopwatch _stopwatch;

        private const double _min_time = 0.001;
        private const double _default_time = 1.0;

        private double _last_time = 0.0;
        private double _time;

        public TimeChecker(double time = _default_time) {
            SetTime(time);
            _stopwatch = new Stopwatch();
            _stopwatch.Start();
        }

        public bool Check() {
            // Elapsed seconds rounded down to a multiple of the interval. Example: interval 1.0
            // and 2.7 s elapsed give 2.0, so the result is true once, then false until 3.0.
            double now = Math.Floor(_stopwatch.ElapsedTicks / (double)Stopwatch. Frequency / _time) * _time;
            if (_last_time < now) {
                _last_time = now;
                return true;
            } else {
                return false;
            }
        }

        public void SetTime(double time) {
            if (time < _min_time) {
                _time = _min_time; }
            else {
                _time = time;
            }
        }
    }

    public class GCCountChecker {
        public int Count { get; private set; }
        public int MaxCount { get; }
        private int PreviousCount { get; set; }

        public GCCountChecker(int maxCount = 0) {
            Count = 0;
            MaxCount = maxCount;
            PreviousCount = 0;
        }

        public bool Check() {
            Count++;
            // With MaxCount 0 or 1, every call reads the collection count.
            if (Count >= MaxCount) {
                Count = 0;
                int currentCount = GC.CollectionCount(0);
                if (currentCount != PreviousCount) {
                    PreviousCount = currentCount;
                    return true;
                }
            }
            return false;
        }
    }
}
