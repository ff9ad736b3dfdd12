/*
 * Keeps one MethodExecutionInfo per method name, created on first use with a 3 s starting
 * threshold, a 10-run history and a 150% multiplier. Failures are logged separately as errors.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;

using log4net;

namespace CoreData.Common.Diagnostics
{
    public class MethodExecutionLogger
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ConcurrentDictionary<string, MethodExecutionInfo> _methodExecutions = new ConcurrentDictionary<string, MethodExecutionInfo>();
        private static readonly TimeSpan InitialCriticalInterval = TimeSpan.FromMilliseconds(3000);
        private const int NumberOfMethodExecutionToMeasure = 10;
        private const int CriticalMultiplier = 150;

        public void AddTiming(string method, TimeSpan executionInterval)
        {
            // Under concurrent first calls the factory may run more than once, but GetOrAdd stores
            // and returns a single instance.
            var methodInfo = _methodExecutions.GetOrAdd(method, s => new MethodExecutionInfo(s, InitialCriticalInterval, NumberOfMethodExecutionToMeasure, CriticalMultiplier));
            // No arguments are available here, so critical log messages end with an empty line.
            methodInfo.AddExecTiming(executionInterval, () => string.Empty);
        }

        public void AddFailure(string method, Exception exception)
        {
            var message = $"Failed to execute method [{method}]";
            Log.Error(message, exception);
        }
    }
}
