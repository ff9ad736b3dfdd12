namespace CoreData.Common.Config
{
    /// <summary>
    /// Source of the program's appSettings; returns null for a missing key.
    /// </summary>
    public interface ISettingsValueProvider
    {
        object GetValue(string key);
    }
}
