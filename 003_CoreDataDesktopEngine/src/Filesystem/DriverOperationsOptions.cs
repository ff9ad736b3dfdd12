namespace CoreData.Desktop.Engine.Filesystem
{
    /// <summary>
    /// Defines values for driver operations
    /// </summary>
    public enum DriverOperationsOptions
    {
        INSTALL_ONLY,
        UNINSTALL_ONLY,
        DEFAULT
    }   
}
