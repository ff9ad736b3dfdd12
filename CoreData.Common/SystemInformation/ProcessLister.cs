/*
 * Reads Windows session ids through System.Diagnostics.Process. Failures become logged fallback
 * values instead of exceptions, so callers see -1 or a shorter list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CoreData.Common.Extensions;
using log4net;

namespace CoreData.Common.SystemInformation
{
    public class ProcessLister : IProcessLister
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        public int CurrentSessionId
        {
            get
            {
                try
                {
                    using (var process = Process.GetCurrentProcess())
                    {
                        return process.SessionId;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"Unable to read the current session id: {ex.Message}");
                    // -1 is never a real session id, so callers can treat a negative value as
                    // unknown.
                    return -1;
                }
            }
        }

        public IReadOnlyCollection<int> GetSessionIds(string processName)
        {
            var result = new List<int>();

            Process[] processes;
            try
            {
                // The name is matched without an extension; no matches yields an empty array.
                processes = Process.GetProcessesByName(processName);
            }
            catch (Exception ex)
            {
                Log.Warn($"Unable to enumerate '{processName}' processes: {ex.Message}");
                // An enumeration failure returns the same empty list as finding no matching
                // process.
                return result;
            }

            foreach (var process in processes)
            {
                try
                {
                    // Reading SessionId can throw, for example if the process has exited since
                    // enumeration; such processes are left out.
                    result.Add(process.SessionId);
                }
                catch (Exception ex)
                {
                    Log.Debug($"Skipping a '{processName}' process: {ex.Message}");
                }
                finally
                {
                    // Every Process returned is disposed, whether or not its session id could be
                    // read.
                    process.Dispose();
                }
            }

            return result;
        }
    }
}
