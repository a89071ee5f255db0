/*
 * Converts a DateTime to UTC and returns the seconds since the Unix epoch, with fractions.
 */
namespace Neon.Core.Utils
{
    using System;

    public static class DateTimeEx
    {
        public static double GetTotalSeconds(this DateTime time)
        {
            return time.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
