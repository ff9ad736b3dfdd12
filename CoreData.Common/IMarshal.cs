/*
 * Releases COM objects, either one at a time or a whole sequence.
 */
using System.Collections.Generic;

namespace CoreData.Common
{
    public interface IMarshal
    {
        void ReleaseComObject(object comObject);
        void ReleaseComObjects(IEnumerable<object> comObjects);
    }
}
