namespace CoreData.Common
{
    /// <summary>
    /// How a log bundle reaches support; stored by name in the settings.
    /// </summary>
    public enum SendLogsType
    {
        ViaDefaultMailClient,
        ViaDefaultMailClientWithLogsLocation,
        ViaDefaultMailClientWithPassword,
        ViaMicrosoftOutlookClient,
        OpenFolder = ViaDefaultMailClientWithLogsLocation
    }
}
