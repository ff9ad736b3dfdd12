namespace CoreData.Desktop.Engine.FileSystem
{
    /// <summary>
    /// The process a driver callback was issued for; null where the driver could not tell.
    /// </summary>
    public class CallbackOriginator
    {
        public CallbackOriginator(uint? processId, uint threadId, string processName)
        {
            ProcessId = processId;
            ProcessName = processName;
        }

        public uint? ProcessId { get; }
        public string ProcessName { get; }

        public override string ToString() => $"{ProcessName ?? "?"} (pid {ProcessId?.ToString() ?? "?"})";
    }
}
