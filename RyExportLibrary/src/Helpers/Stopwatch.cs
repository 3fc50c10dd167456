/*
 * Times a run from UTC clock readings. Start records the start time, and Stop fixes the end time
 * once. ToString reports the elapsed span as whole hours and minutes, measured against the current
 * time while the stopwatch has not been stopped.
 */
using System;

namespace RyExportLibrary.Helpers
{
    public class Stopwatch
    {
        private DateTime? _startTime;
        private DateTime? _endTime;

        public Stopwatch()
        {
            _startTime = null;
            _endTime = null;
        }

        public void Start()
        {
            _startTime = DateTime.UtcNow;
        }

        public void Stop()
        {
            // A second Stop throws, so the first end time is kept.
            if (_endTime.HasValue) throw new InvalidOperationException("This stopwatch has already been stopped");
            _endTime = DateTime.UtcNow;
        }

        public override string ToString()
        {
            if (_endTime.HasValue == false)
            {
                return ToString(DateTime.UtcNow);
            }
            else
            {
                return ToString(_endTime);
            }
        }

        private string ToString(DateTime? utcTime)
        {
            var duration = DurationFromStartToThisTime(utcTime);
            if (!duration.HasValue)
            {
                return "unknown duration";
            }
            else
            {
                var d = duration ?? new TimeSpan(0, 0, 0);
                // Days are folded into hours and seconds are dropped, so 1 day 3 hours 5 minutes
                // prints as "27 hours 5 minutes".
                return string.Format("{0} hours {1} minutes", d.Days * 24 + d.Hours, d.Minutes);
            }
        }

        private TimeSpan? DurationFromStartToThisTime(DateTime? utcTime)
        {
            // Calling ToString before Start throws here.
            if (_startTime.HasValue == false) throw new InvalidOperationException("This stopwatch has not been started");
            if (utcTime.HasValue == false) throw new ArgumentNullException(nameof(utcTime));
            var duration = utcTime - _startTime;
            duration = RoundUpMinute(duration);
            return duration;
        }

        private TimeSpan? RoundUpMinute(TimeSpan? duration)
        {
            var oneMinute = new TimeSpan(0, 1, 0);
            // One minute is added before seconds are dropped, so a run of 90 seconds becomes 2
            // minutes 30 seconds and prints as "0 hours 2 minutes".
            return duration.Value.Add(oneMinute);
        }
    }
}
