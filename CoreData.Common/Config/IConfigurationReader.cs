namespace CoreData.Common.Config
{
    public interface IConfigurationReader
    {
        /// <summary>
        /// The user's value from the registry, else the program's appSettings value, else defaultValue.
        /// </summary>
        T Read<T>(string key, T defaultValue);

        /// <summary>
        /// Stores the user's value in the registry; null deletes it.
        /// </summary>
        void Write(string key, object value);
    }
}
