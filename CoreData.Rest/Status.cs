/*
 * A plain two-way outcome flag, either OK or Error.
 */
namespace CoreData.Rest
{
	public enum Status { OK, Error };
}
