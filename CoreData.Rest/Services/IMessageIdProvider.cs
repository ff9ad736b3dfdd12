/*
 * Contract for generating a string identifier from an email's IdProperties.
 */
using CoreData.Rest.Contracts.Outlook;

namespace CoreData.Rest.Services
{
	public interface IMessageIdProvider
	{
		string GenerateId(IdProperties emailProperties);
	}
}
