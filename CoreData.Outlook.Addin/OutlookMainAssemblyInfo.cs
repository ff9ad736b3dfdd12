using System.Reflection;
using CoreData.Common.SystemInformation;

namespace CoreData.Outlook.Addin
{
    public class OutlookMainAssemblyInfo : IMainAssemblyInfo
    {
        public Assembly Assembly => typeof(AddinModule).Assembly;

        public string ExternalUserAgent { get; set; }
    }
}
