/*
 * Names a Sentry tag and the layout that renders its value for each event.
 */
using log4net.Layout;

namespace CoreData.Common.Logging.Sentry
{
    public class SentryTag
    {
        public string Name { get; set; }
        public IRawLayout Layout { get; set; }
    }
}
