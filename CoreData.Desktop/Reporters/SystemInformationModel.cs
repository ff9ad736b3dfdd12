/*
 * Holds the computer's Windows version, platform and .NET version and gives them as query
 * parameters. Each value that is set goes under a fixed camel-case name, as a list with one item.
 */
using System.Collections.Generic;

namespace CoreData.Desktop.Reporters
{
    public class SystemInformationModel : IQuerySerializable
    {
        public string WindowsVersion { get; set; }

        public string Platform { get; set; }

        public string DotNetVersion { get; set; }

        /// <summary>
        /// Values that are not known are left out.
        /// </summary>
        public IDictionary<string, IEnumerable<string>> QueryParameters
        {
            get
            {
                var parameters = new Dictionary<string, IEnumerable<string>>();
                Add(parameters, "windowsVersion", WindowsVersion);
                Add(parameters, "platform", Platform);
                Add(parameters, "dotNetVersion", DotNetVersion);
                return parameters;
            }
        }

        private static void Add(IDictionary<string, IEnumerable<string>> parameters, string name, string value)
        {
            // Null and empty values are both left out, so a model with nothing set gives an empty
            // dictionary.
            if (!string.IsNullOrEmpty(value))
            {
                parameters.Add(name, new[] { value });
            }
        }
    }
}
