/*
 * Contract for checking a version against the minimum for each CoreData product kind.
 */
using CoreData.Rest.Contracts;

namespace CoreData.Rest.Services
{
	public interface ICoreDataInfoService
	{
		void Reset();
		bool IsSupportedVersion(CoreDataVersions key, string version, out string minVersion);

		string ApiVersion { get; }
	}
}
