/*
 * Hands out sent-folder enumeration strategies through the common IFactory contract.
 */
using CoreData.Common;

namespace CoreData.Outlook.Addin.Processors
{
    public interface ISentItemsEnumerationStrategyFactory : IFactory<ISentItemsEnumerationStrategy>
    {
    }
}
