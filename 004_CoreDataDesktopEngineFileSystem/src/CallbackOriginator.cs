namespace CoreData.Desktop.Engine.FileSystem
{
    /// <summary>
    /// The process and thread a driver callback was issued for; null (or thread 0) where the
    /// driver could not tell.
    /// </summary>
    public class CallbackOriginator
    {
        public CallbackOriginator(uint? processId, uint threadId, string processName)
        {
            ProcessId = processId;
            ThreadId = threadId;
            ProcessName = processName;
        }

        public uint? ProcessId { get; }
        public uint ThreadId { get; }
        public string ProcessName { get; }

        public override string ToString() => $"{ProcessName ?? "?"} (pid {ProcessId?.ToString() ?? "?"}, tid {ThreadId})";
    }
}
