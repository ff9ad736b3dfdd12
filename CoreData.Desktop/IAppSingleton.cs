/*
 * Single-instance contract with one bool-returning call that activates an existing instance.
 */
namespace CoreData.Desktop
{
	public interface IAppSingleton
	{
		bool ActivateExisting();
	}
}
