using System.Reflection;

namespace CoreData.Common.SystemInformation
{
    public interface IMainAssemblyInfo
    {
        Assembly Assembly { get; }
        string ExternalUserAgent { get; set; }
    }
}
