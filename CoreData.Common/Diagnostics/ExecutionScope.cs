/*
 * Times a block of code from Begin until Dispose and passes the elapsed time, keyed as
 * "member@type", to one static MethodExecutionLogger that all scopes share. It is meant for a
 * using block, and Dispose records a timing only on its first call.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using log4net;

namespace CoreData.Common.Diagnostics
{
    public sealed class ExecutionScope : IDisposable
    {
        private readonly string _methodName;
        private readonly Stopwatch _stopwatch;
        private bool _disposed;
        private static readonly MethodExecutionLogger TimingLogger = new MethodExecutionLogger();
        
        private ExecutionScope(string methodName)
        {
            _methodName = methodName;
            _stopwatch = Stopwatch.StartNew();
            // Each new scope writes a fresh GUID to the log4net logical thread context, replacing
            // any marker an enclosing scope set.
            LogicalThreadContext.Properties[Constants.Settings.ExecTraceMarkerPropertyName] = Guid.NewGuid();
        }

        public static ExecutionScope Begin(Type declaringType, [CallerMemberName]string memberName = null)
        {
            return new ExecutionScope($"{memberName}@{declaringType}");
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _stopwatch.Stop();
            TimingLogger.AddTiming(_methodName, _stopwatch.Elapsed);
        }
    }
}
