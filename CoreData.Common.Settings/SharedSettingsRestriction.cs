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
        Lock,

        // The names the add-in uses for the same values.
        Full = None,
        FullExceptAutoRunAndConnectButton = Warn,
        Disabled = Lock
    }
}
