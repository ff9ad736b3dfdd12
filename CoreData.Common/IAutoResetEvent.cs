/*
 * Declares the Set, Reset and WaitOne overloads of an auto-reset event as an interface.
 */
using System;

namespace CoreData.Common
{
    public interface IAutoResetEvent
    {
        bool Reset();
        bool Set();
        bool WaitOne();
        bool WaitOne(int millisecondsTimeout);
        bool WaitOne(TimeSpan timeout);
        bool WaitOne(int millisecondsTimeout, bool exitContext);
        bool WaitOne(TimeSpan timeout, bool exitContext);
    }
}
