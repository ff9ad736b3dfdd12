namespace CoreData.Desktop.Engine.Filesystem
{
    /// <summary>
    /// Defines values for driver operations
    /// </summary>
    public enum DriverOperationsOptions
    {
        InstallDriver,
        RemoveDriver,
        None
    }   
}
