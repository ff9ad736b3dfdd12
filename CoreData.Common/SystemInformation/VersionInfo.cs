namespace CoreData.Common.SystemInformation
{
    /// <summary>
    /// One product's entry in the versions feed, e.g. {"version":"2.1.0","minVersion":"2.0.0","important":false,"binary":"https://..."}.
    /// </summary>
    public class VersionInfo
    {
        public string version;
        public string minVersion;
        public bool important;
        public string binary;
    }
}
