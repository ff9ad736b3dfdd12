/*
 * Tracks one method's run times and flags runs slower than a threshold that adapts to the method's
 * own behaviour. Each timing is first compared with the current threshold and logged if it exceeds
 * it. It is then written into a fixed-size history buffer. When the buffer fills, the threshold is
 * recomputed from the buffer's average and writing starts again at the front.
 */
using System;
using System.Linq;
using System.Reflection;

using log4net;

namespace CoreData.Common.Diagnostics
{
    public class MethodExecutionInfo
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _methodName;

        private static readonly TimeSpan OneSecondInterval = TimeSpan.FromSeconds(1);

        private TimeSpan _criticalInterval;
        private readonly int _criticalMultiplierPercentage;

        private readonly TimeSpan[] _history;
        private int _index;

        public MethodExecutionInfo(string methodName, TimeSpan initialCriticalInterval, int historyLength, int criticalMultiplierPercentage)
        {
            // Requiring more than 100% keeps the multiplier-based threshold above the average.
            if (criticalMultiplierPercentage <= 100)
            {
                throw new ArgumentOutOfRangeException(nameof(criticalMultiplierPercentage), "It have to be more than 100%");
            }
            if (historyLength < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(historyLength), "It have to be more than 0 exec timings to be stored in history to evaluate avg and critical");
            }

            _methodName = methodName;
            _criticalInterval = initialCriticalInterval;
            _criticalMultiplierPercentage = criticalMultiplierPercentage;
            _history = new TimeSpan[historyLength];
        }

        /// <summary>
        /// Do not put getMethodArgs directly since this will always be call and does in some cases waste memory or resources
        /// </summary>
        public bool AddExecTiming(TimeSpan interval, Func<string> getMethodArgs)
        {
            // The check uses the threshold from the last completed batch and is strictly greater,
            // so a timing equal to the threshold is not critical.
            var isCriticalPassed = (_criticalInterval < interval);
            if (isCriticalPassed)
            {
                LogCriticalValue(interval, getMethodArgs);
            }

            lock (_history)
            {
                _history[_index] = interval;
                _index++;
                if (_index >= _history.Length)
                {
                    // Example with 150%: an average of 2 s gives 3 s, which is above one second
                    // and is used directly. An average of 100 ms gives ratio 10, sqrt about 3.16,
                    // so 316 ms. That beats the 150 ms from the multiplier and is chosen, giving
                    // short methods a looser relative limit.
                    var avgTicks = _history.Average(ts => ts.Ticks);
                    var newCriticalByMultiplier = TimeSpan.FromTicks(Convert.ToInt64(avgTicks * _criticalMultiplierPercentage /100));
                    if (OneSecondInterval < newCriticalByMultiplier)
                    {
                        _criticalInterval = newCriticalByMultiplier;
                    }
                    else
                    {
                        var ratio = OneSecondInterval.Ticks / avgTicks;
                        var sqrt = Math.Sqrt(ratio);
                        var newCriticalByRatioSqrt = TimeSpan.FromTicks(Convert.ToInt64(avgTicks * sqrt));

                        _criticalInterval = newCriticalByRatioSqrt > newCriticalByMultiplier ? newCriticalByRatioSqrt : newCriticalByMultiplier;
                    }

                    Log.Debug($"New critical execution interval value for method({_methodName}) set to {_criticalInterval}");
                    // Old entries are not cleared; each batch overwrites all historyLength slots
                    // before the next average.
                    _index = 0;
                }
            }
            
            return isCriticalPassed;
        }

        private void LogCriticalValue(TimeSpan interval, Func<string> getMethodArgs)
        {
            // The argument provider is invoked only here, that is, only for timings over the
            // threshold.
            var msgPostfix = $" ({_criticalInterval}): {interval}; {_methodName}{Environment.NewLine}{getMethodArgs.Invoke()}";
            // Slow runs over one second are warnings; sub-second outliers only go to debug.
            if (interval > OneSecondInterval)
            {
                var msg = $"Method execution took more than expected{msgPostfix}";
                Log.Warn(msg);
            }
            else
            {
                var msg = $"Small(<1s) execution time is bigger than usual{msgPostfix}";
                Log.Debug(msg);
            }
        }
    }
}
