using System;
using System.Diagnostics;

namespace Common
{
    public struct BackoffInfo
    {
        public readonly long maximumDelay;
        public readonly long initialDelay;
        public BackoffInfo(long maximumDelay, long initialDelay)
        {
            this.maximumDelay = maximumDelay;
            this.initialDelay = initialDelay;
        }
    }

    /// <summary>
    /// Spaces retries with TickCount milliseconds: failures double the delay up to
    /// maximumDelay, successes shrink it by a quarter down to initialDelay.
    /// </summary>
    public class BackoffManager
    {
        private long _currentBackoff;
        private long _lastAttempt;
        private BackoffInfo _backoffInfo;

        /// <summary>
        /// Milliseconds of the monotonic clock as a long, which does not wrap after 24.9 days as
        /// Environment.TickCount does.
        /// </summary>
        private static long TickCount { get { return Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000); } }

        public BackoffManager(BackoffInfo backoffInfo)
        {
            _backoffInfo = backoffInfo;
            _currentBackoff = _backoffInfo.initialDelay;
            // Int64.MinValue makes the first ShouldAttempt true without waiting.
            _lastAttempt = Int64.MinValue;
        }

        public void Reset()
        {
            _currentBackoff = _backoffInfo.initialDelay;
            _lastAttempt = Int64.MinValue;
        }

        public bool ShouldAttempt()
        {
            long allowedRequestTime = _lastAttempt + _currentBackoff;
            long now = TickCount;
            return now >= allowedRequestTime;
        }

        public void AttemptFailed()
        {
            // Example: initial 1000, max 8000 gives delays 2000, 4000, 8000, 8000 after successive
            // failures.
            _currentBackoff = Math.Min(_backoffInfo.maximumDelay, _currentBackoff * 2);
            _lastAttempt = TickCount;
        }

        public void AttemptSucceeded()
        {
			// Example: 8000 falls to 6000, then 4500, stopping at initialDelay.
			_currentBackoff = Math.Max(_backoffInfo.initialDelay, (_currentBackoff * 3) / 4);
            _lastAttempt = TickCount;
        }

        public void AllowRetryIn(long millis)
        {
            _currentBackoff = millis;
            _lastAttempt = TickCount;
        }

        public DateTime NextAllowedDate { get { 
			return DateTime.Now.AddMilliseconds(MillisUntilNextAllowedRequest); } }

        /// <summary>
        /// Negative when a retry is already allowed. No attempt since construction or Reset, or one
        /// longer ago than Int32.MaxValue milliseconds, counts as that long ago, so the int fits.
        /// </summary>
        public int MillisUntilNextAllowedRequest { get
            {
				long currentTick = TickCount;
				return (int)(Math.Max(_lastAttempt, currentTick - Int32.MaxValue) + _currentBackoff - currentTick);
            }
        }
    }
}
