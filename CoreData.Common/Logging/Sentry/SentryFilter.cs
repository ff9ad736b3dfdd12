/*
 * A log4net filter that decides which events reach Sentry. Class conditions, matched against the
 * exact logger name, are checked first and override every other rule. Beyond them, only Critical,
 * Error and Fatal events are considered; other levels are left Neutral. An event whose source
 * exception, after unwrapping aggregate or invocation wrappers, still has an inner exception is
 * left Neutral. Otherwise the first error condition whose text occurs in the rendered message
 * decides, and any remaining event is accepted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using log4net.Core;
using log4net.Filter;

namespace CoreData.Common.Logging.Sentry
{
    public class SentryFilter : FilterSkeleton
    {
        private readonly HashSet<Level> _levels = new HashSet<Level>
        {
            Level.Critical,
            Level.Error,
            Level.Fatal
        };

        private readonly List<ClassCondition> _classConditions = new List<ClassCondition>();
        private readonly List<ErrorCondition> _errorConditions = new List<ErrorCondition>();

        public override FilterDecision Decide(LoggingEvent loggingEvent)
        {
            // The first match wins, so earlier conditions take precedence; for example, an
            // Allow=false condition for logger X denies every X event, even at Error level.
            var classCondition = _classConditions.FirstOrDefault(p => loggingEvent.LoggerName.Equals(p.ClassToMatch));
            if (classCondition != null)
            {
                return classCondition.Allow ? FilterDecision.Accept : FilterDecision.Deny;
            }

            if (!_levels.Contains(loggingEvent.Level))
            {
                // Neutral passes the decision on to the next filter in the chain.
                return FilterDecision.Neutral;
            }

            var exception = GetSourceExceptionFromEvent(loggingEvent);
            if (exception?.InnerException != null)
            {
                return FilterDecision.Neutral;
            }

            // An ordinal, case-sensitive substring test; the first matching condition wins.
            var errorCondition = _errorConditions.FirstOrDefault(p => loggingEvent.RenderedMessage.Contains(p.StringToMatch));
            if (errorCondition != null)
            {
                return errorCondition.Allow ? FilterDecision.Accept : FilterDecision.Deny;
            }

            return FilterDecision.Accept;
        }

        [DebuggerDisplay("Allow={Allow} ClassToMatch={ClassToMatch}")]
        public class ClassCondition
        {
            public bool Allow { get; set; }
            public string ClassToMatch { get; set; }
        }

        [DebuggerDisplay("Allow={Allow} ClassToMatch={StringToMatch}")]
        public class ErrorCondition
        {
            public bool Allow { get; set; }
            public string StringToMatch { get; set; }
        }

        public ClassCondition[] GetClassConditions()
        {
            return _classConditions.ToArray();
        }

        public void AddClassCondition(ClassCondition condition)
        {
            _classConditions.Add(condition);
        }

        public ErrorCondition[] GetErrorConditions()
        {
            return _errorConditions.ToArray();
        }

        public void AddErrorCondition(ErrorCondition condition)
        {
            _errorConditions.Add(condition);
        }

        /// <summary>
        /// An AggregateException is flattened and its first inner exception taken. A
        /// TargetInvocationException is replaced by its inner exception. Any other exception, or
        /// null, is returned unchanged.
        /// </summary>
        private static Exception GetSourceExceptionFromEvent(LoggingEvent loggingEvent)
        {
            var exception = loggingEvent.ExceptionObject;
            if (exception is AggregateException aggregateException)
            {
                exception = aggregateException.Flatten().InnerException;
            }
            else if (exception is TargetInvocationException targetInvocationException)
            {
                exception = targetInvocationException.InnerException;
            }

            return exception;
        }
    }
}
