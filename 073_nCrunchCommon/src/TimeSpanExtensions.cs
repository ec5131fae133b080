using System;
using System.Collections.Generic;

namespace nCrunch.Common
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// This provides a 24 hour format string for a TimeSpan. Don't use ToString(), because the time
        /// will be incorrect when run on systems with culture other than Great Britain settings.
        /// </summary>
        public static string FormatToString(this TimeSpan timeSpan)
        {
            // Negative timespans can occur when your system time goes backwards (i.e. VM clocks change).
            if (timeSpan.Ticks < 0)
                timeSpan = TimeSpan.Zero;

            // Spans of a day or more wrap around, because only the time of day is printed.
            return $"{new DateTime(timeSpan.Ticks):HH:mm:ss.fff}";
        }

        /// <summary>
        /// This provides a 24 hour format string for a TimeSpan.
        /// </summary>
        public static string FormatToStringInShortForm(this TimeSpan timeSpan)
        {
            // Negative timespans can occur when your system time goes backwards (i.e. VM clocks change).
            if (timeSpan.Ticks < 0)
                timeSpan = TimeSpan.Zero;

            // Same wrapping as FormatToString, without milliseconds.
            return $"{new DateTime(timeSpan.Ticks):HH:mm:ss}";
        }

        public static TimeSpan Sum(this IEnumerable<TimeSpan> timeSpans)
        {
            var sum = TimeSpan.Zero;

            foreach (var span in timeSpans)
                sum += span;

            return sum;
        }
    }
}
