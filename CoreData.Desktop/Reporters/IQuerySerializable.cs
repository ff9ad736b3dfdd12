using System.Collections.Generic;

namespace CoreData.Desktop.Reporters
{
    /// <summary>
    /// A model sent as query parameters: each name with its values.
    /// </summary>
    public interface IQuerySerializable
    {
        IDictionary<string, IEnumerable<string>> QueryParameters { get; }
    }
}
