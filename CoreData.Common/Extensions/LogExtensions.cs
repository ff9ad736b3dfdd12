using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CoreData.Common.SystemInformation;
using log4net;
using log4net.Core;

namespace CoreData.Common.Extensions
{
    public static class LogExtensions
    {
        /// <summary>
        /// The logger named after the class whose static initializer or method calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILog GetCurrentClassLogger()
        {
            var type = new StackFrame(1, false).GetMethod()?.DeclaringType ?? typeof(LogExtensions);
            return LogManager.GetLogger(type);
        }

        public static void Trace(this ILog log, string message)
        {
            log.Logger.Log(typeof(LogExtensions), Level.Trace, message, null);
        }

        /// <summary>
        /// The message is built only when trace logging is on.
        /// </summary>
        public static void Trace(this ILog log, Func<string> message)
        {
            if (log.Logger.IsEnabledFor(Level.Trace))
            {
                log.Logger.Log(typeof(LogExtensions), Level.Trace, message(), null);
            }
        }

        /// <summary>
        /// Runs action; an exception is logged and goes no further.
        /// </summary>
        public static void Swallow(this ILog log, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs func; an exception is logged and default(T) returned.
        /// </summary>
        public static T Swallow<T>(this ILog log, Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                return default(T);
            }
        }

        public static void WriteHeader(this ILog log, ApplicationInfo app)
        {
            log.Info("----------------------------------------------------------------");
            log.Info($"{app.Product} {app.Assembly.GetName().Version} started from {app.Path}");
            log.Info($"OS: {Environment.OSVersion}, 64-bit OS: {Environment.Is64BitOperatingSystem}, 64-bit process: {Environment.Is64BitProcess}, CLR: {Environment.Version}");
        }
    }
}
