/*
 * Converts a DateTime to whole milliseconds since the Unix epoch in UTC, dropping any fractional
 * millisecond.
 */
using System;

namespace ClickShare.Helpers
{
    static class DateTimeExtensions
    {
        public static Int64 ToUnixEpoch(this DateTime dateTime)
        {
            return (Int64)(dateTime.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }
}
