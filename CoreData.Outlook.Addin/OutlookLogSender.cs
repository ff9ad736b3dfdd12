using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Logging;
using CoreData.Common.SystemInformation;
using Microsoft.Office.Interop.Outlook;
using System;
using System.IO;

namespace CoreData.Outlook.Addin
{
    public class OutlookLogSender : LogSenderBase
    {
        public OutlookLogSender(IMarshal marshal, ISystemInformation systemInformation, IConfiguration configuration)
            : base(configuration, systemInformation, marshal)
        {}

        /// <summary>
        /// Per-user roaming folder, e.g. %APPDATA%\CoreData Solutions\Outlook Addin.
        /// </summary>
        public override string LogLocation => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CoreData Solutions", "Outlook Addin");
        
        public override bool SendToCompany(object sender, SendLogInfo info)
        {
            // The sender must be the Outlook _Application; any other type throws
            // InvalidCastException.
            _Application application = (_Application)sender;
            CreateOutlookMail(application, info);
            return true;
        }
    }
}
