/*
 * Reads and writes named user properties on an Outlook mail item, releasing the COM objects for
 * the property collection and the property after each call. Values are handled as text: reads
 * convert the value to a string and writes create olText properties.
 */
using System;
using CoreData.Common;
using CoreData.Common.Extensions;
using log4net;
using Microsoft.Office.Interop.Outlook;

namespace CoreData.Outlook.Addin.Processors
{
    public class MailItemProcessor : IMailItemProcessor
    {
        private readonly IMarshal _marshal;
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public MailItemProcessor(IMarshal marshal)
        {
            _marshal = marshal;
        }

        public string GetProperty(MailItem mi, string propertyName)
        {
            UserProperties props = mi.UserProperties;
            UserProperty prop = null;
            try
            {
                prop = props[propertyName];
                // When the indexer returns no property, the result is string.Empty; otherwise it
                // is the property's Value converted through ToString.
                string value = prop?.Value.ToString() ?? string.Empty;

                Log.Trace($"Return mail property {propertyName} = '{value}' for mail: {mi.Subject}");
                return value;
            }
            finally
            {
                _marshal.ReleaseComObject(prop);
                _marshal.ReleaseComObject(props);
            }
        }
        public void SetProperty(MailItem mi, string propertyName, string value)
        {
            UserProperties props = mi.UserProperties;
            UserProperty prop = null;
            try
            {
                // An existing custom property is reused, and only a missing one is added as text,
                // so repeated calls overwrite one property instead of adding duplicates.
                prop = props.Find(propertyName, true) ?? props.Add(propertyName, OlUserPropertyType.olText);
                if (prop != null)
                {
                    prop.Value = value;
                    Log.Trace($"Add mail property {propertyName} = '{value}' for mail: '{mi.Subject}'");
                }
                else
                {
                    Log.Warn($"Failed to add mail property {propertyName} = {value}");
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to set message text property {propertyName} = {value}{Environment.NewLine}{ex}");
                // The failure is logged with the property name and value and then rethrown, so
                // MarkFiled stops before its Save.
                throw;
            }
            finally
            {
                _marshal.ReleaseComObject(prop);
                _marshal.ReleaseComObject(props);
            }
        }
    }
}
