namespace CoreData.Common
{
    /// <summary>
    /// One-line description of an object for logs and the debugger.
    /// </summary>
    public interface IDisplayInfo
    {
        string DisplayInfo { get; }
    }
}
