/*
 * A nameless mounting point whose full name is just the drive string, e.g. "Q:".
 */
namespace CoreData.Desktop.Engine.FileSystem.MountingPoints
{
	public class LocalDrive : MountingPoint
	{
		public override uint MountingFlags { get; } = 268500992u;

		public LocalDrive(char drive) : base(drive, null)
		{
		}

		public override string FullName => Drive;
	}
}
