namespace CoreData.Common.Registry
{
    /// <summary>
    /// Which Run key holds the autorun entry: the machine's (Local) or the user's.
    /// </summary>
    public enum AutorunType
    {
        CurrentUser,
        Local
    }
}
