/*
 * Carries the subject, body and attachment list of one log report.
 */
using System.Collections.Generic;

namespace CoreData.Common.Logging
{
    public class SendLogInfo
    {
        public string Subject;
        public string Body;
        public IList<string> Attachments = new List<string>();
    }
}
