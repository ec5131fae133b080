using System;

namespace nCrunch.Common
{
    /// <summary>
    /// Small text and value helpers callers use under these names.
    /// </summary>
    public static class FormattingExtensions
    {
        public static string FormatString(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// With thousands separators, for example 1234567 gives "1,234,567" (culture dependent).
        /// </summary>
        public static string FormatAsSeparatedString(this long value)
        {
            return value.ToString("N0");
        }

        public static string ToStringWithNullTolerance(this object value, string textForNull)
        {
            return value == null ? textForNull : value.ToString();
        }

        public static DateTime Max(this DateTime value, DateTime other)
        {
            return value > other ? value : other;
        }
    }
}
