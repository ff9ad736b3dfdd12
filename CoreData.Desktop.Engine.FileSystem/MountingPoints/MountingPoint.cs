/*
 * Holds a drive string, built from the letter plus a colon, and an optional name; subclasses
 * supply the mount flags and full name, which the debugger displays. It can also pick a free drive
 * letter.
 */
using System.Diagnostics;
using System.IO;
using CoreData.Common;
using CoreData.Common.Extensions;
using CoreData.Common.Utils;

namespace CoreData.Desktop.Engine.FileSystem.MountingPoints
{
	[DebuggerDisplay("{DisplayInfo}")]
	public abstract class MountingPoint : IDisplayInfo
	{
		public string Drive { get; }
		public string Name { get; }

		protected MountingPoint(char drive, string name)
		{
			Drive = $"{drive}:";
			Name = name;
		}

		public abstract uint MountingFlags { get; }
		public abstract string FullName { get; }
		public string DisplayInfo => FullName;

		public static char FindAvailableDriveLetter()
		{
			// The code reads bit n as letter 'a'+n, so with z and y taken (bits 25 and 24) the
			// loop returns 'x'.
			var logicalDrives = WinApi.GetLogicalDrives();

			// Start on 'z' and walk down while the drive bit is taken
			var driveLetter = 'z';
			while (((1 << (driveLetter - 'a')) & logicalDrives) > 0) driveLetter--;

			return driveLetter;
		}
	}
}
