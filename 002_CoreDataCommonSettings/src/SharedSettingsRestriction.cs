namespace CoreData.Common.Settings
{
    /// <summary>
    /// How much shared settings may be edited, as returned by the builder's RestrictSharedSettings
    /// provider.
    /// </summary>
    public enum SharedSettingsRestriction
    {
        None,
        Warn,
        Lock
    }
}
