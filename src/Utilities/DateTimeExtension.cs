using System;

namespace JalvaRo.Utilities
{
    internal static class DateTimeExtension
    {
        /// <summary>
        /// The current UTC time as Unix milliseconds.
        /// </summary>
        internal static long NowInMilliSec()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }
}
