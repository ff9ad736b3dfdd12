using System;
using System.Diagnostics;

namespace CoreData.Common
{
    public static class AppWatch
    {
        private static readonly Stopwatch Watch;
        public static readonly DateTime StartedOn;

        static AppWatch()
        {
            Watch = Stopwatch.StartNew();
            StartedOn = DateTime.Now;
        }

        public static long Current => Watch.Elapsed.Ticks;

        public static TimeSpan Elapsed(in long from)
        {
            return TimeSpan.FromTicks(Current - from);
        }

    }
}
