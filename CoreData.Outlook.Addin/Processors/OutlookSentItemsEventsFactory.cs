/*
 * Creates OutlookSentItemsEvents handlers, giving each new instance the same system information,
 * mail helpers, COM marshal and add-in module adapter that the factory received.
 */
using CoreData.Common;
using CoreData.Common.SystemInformation;

namespace CoreData.Outlook.Addin.Processors
{
    public class OutlookSentItemsEventsFactory : IOutlookSentItemsEventsFactory
    {
        private readonly ISystemInformation _systemInformation;
        private readonly IMailHelpers _mailHelpers;
        private readonly IMarshal _marshal;
        private readonly IAddinModuleAdapter _moduleAdapter;

        public OutlookSentItemsEventsFactory(
            ISystemInformation systemInformation,
            IMailHelpers mailHelpers,
            IMarshal marshal,
            IAddinModuleAdapter moduleAdapter)
        {
            _systemInformation = systemInformation;
            _mailHelpers = mailHelpers;
            _marshal = marshal;
            _moduleAdapter = moduleAdapter;
        }

        /// <summary>
        /// Each call returns a new handler, but all handlers still share the static deduplication
        /// set and cleanup timer of OutlookSentItemsEvents.
        /// </summary>
        public OutlookSentItemsEvents GetObject()
        {
            return new OutlookSentItemsEvents(_systemInformation, _mailHelpers, _marshal, _moduleAdapter);
        }
    }
}
