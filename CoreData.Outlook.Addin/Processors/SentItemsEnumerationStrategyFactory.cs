/*
 * Creates the SentItemsEnumerationStrategy that OutlookFolderEvents uses, handing it the
 * configuration, the COM marshal, the module adapter and the factory for sent-items event
 * handlers.
 */
using CoreData.Common;
using CoreData.Common.Config;

namespace CoreData.Outlook.Addin.Processors
{
    public class SentItemsEnumerationStrategyFactory : ISentItemsEnumerationStrategyFactory
    {
        private readonly IConfiguration _configuration;
        private readonly IOutlookSentItemsEventsFactory _outlookSentItemsEventsFactory;
        private readonly IMarshal _marshal;
        private readonly IAddinModuleAdapter _moduleAdapter;

        public SentItemsEnumerationStrategyFactory(IConfiguration configuration, IMarshal marshal,
                                                    IAddinModuleAdapter moduleAdapter,
                                                    IOutlookSentItemsEventsFactory outlookSentItemsEventsFactory)
        {
            _configuration = configuration;
            _marshal = marshal;
            _moduleAdapter = moduleAdapter;
            _outlookSentItemsEventsFactory = outlookSentItemsEventsFactory;
        }

        /// <summary>
        /// A fresh strategy is returned on each call, since OutlookFolderEvents disposes each
        /// strategy after a single gather-and-attach pass.
        /// </summary>
        public ISentItemsEnumerationStrategy GetObject()
        {
            return new SentItemsEnumerationStrategy(_configuration, _marshal, _moduleAdapter, _outlookSentItemsEventsFactory);
        }
    }
}
