/*
 * Abstracts the current session id and the session ids of processes found by name.
 */
using System.Collections.Generic;

namespace CoreData.Common.SystemInformation
{
    public interface IProcessLister
    {
        int CurrentSessionId { get; }

        IReadOnlyCollection<int> GetSessionIds(string processName);
    }
}
