/*
 * Lets an int count of seconds be read as a TimeSpan, as in 5.Seconds().
 */
using System;

namespace Plugin.App.Extensions
{
    public static class TimeSpanExtensions
    {
        public static TimeSpan Seconds(this int seconds)
        {
            return TimeSpan.FromSeconds(seconds);
        }
    }
}
