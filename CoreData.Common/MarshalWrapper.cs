using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using log4net;

namespace CoreData.Common
{
    public class MarshalWrapper : IMarshal
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void ReleaseComObject(object comObject)
        {
            if (comObject == null)
            {
                Log.Warn("Can't release COM object. Null passed instead");

            }
            else
            {
                SafeRelease(() => System.Runtime.InteropServices.Marshal.ReleaseComObject(comObject));
            }
        }

        public void ReleaseComObjects(IEnumerable<object> comObjects)
        {
            if (comObjects == null)
            {
                Log.Warn("Can't release COM objects. Null passed instead of array");

            }
            else
            {
                foreach (var comObject in comObjects)
                {
                    SafeRelease(() => ReleaseComObject(comObject));
                }
            }
        }

        private void SafeRelease(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message, ex);
            }
        }
    }
}
