/*
 * Wraps System.Timers.Timer to run an action repeatedly, or once after a delay. The returned timer
 * is the only handle, and disposing it stops further calls.
 */
using System;
using System.Timers;

namespace CoreData.Desktop.Engine
{
    public static class EasyTimer
    {
        public static IDisposable SetInterval(Action method, int delayInMilliseconds)
        {
            var timer = new System.Timers.Timer(delayInMilliseconds);
            // Elapsed is raised on a thread-pool thread, so the action must not touch UI controls
            // directly.
            timer.Elapsed += (source, e) =>
            {
                method.Invoke();
            };

            timer.Enabled = true;
            timer.Start();

            return timer;
        }

        public static IDisposable SetTimeout(Action method, int delayInMilliseconds)
        {
            var timer = new System.Timers.Timer(delayInMilliseconds);
            timer.Elapsed += (source, e) =>
            {
                method.Invoke();
            };

            // Fires a single time; without this line the timer would repeat like SetInterval.
            timer.AutoReset = false;
            timer.Enabled = true;
            timer.Start();

            return timer;
        }
    }
}
