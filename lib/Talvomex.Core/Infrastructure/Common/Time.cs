using System;

namespace Talvomex.Infrastructure.Common
{
    public static class Time
    {
        /// <summary>
        /// Turns a Unix time in seconds since 1970-01-01 UTC into local time.
        /// </summary>
        public static DateTime UnixLongToDateTime(long unixTime)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTime).LocalDateTime;
        }
    }
}
