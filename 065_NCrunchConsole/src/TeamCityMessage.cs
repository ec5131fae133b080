/*
 * Wraps a preformatted message body as ##teamcity[... timestamp='...'], using millisecond time and
 * a signed four-digit offset.
 */
using System;

namespace NCrunch.Console
{
    public static class TeamCityMessage
    {
        public static string Format(string message, DateTimeOffset dateTimeOffset)
        {
            var offset = dateTimeOffset;
            var timeStamp = offset.ToString("yyyy-MM-dd'T'HH:mm:ss.fff");
            // The sign is added separately because the hhmm TimeSpan format omits it. An offset of
            // -05:30 gives -0530, and a zero offset gives +0000.
            var operatorOffset = offset.Offset.Ticks >= 0 ? "+" : "-";
            var timeOffset = offset.Offset.ToString("hhmm");
            var timeOffsetFormatted = timeStamp + operatorOffset + timeOffset;

            return "##teamcity[" + message + " timestamp='" + timeOffsetFormatted + "']";
        }
    }
}
