/*
 * Declares a disposable virtual filesystem with a mounting point, Initialize and Shutdown.
 */
using System;

namespace CoreData.Desktop.Engine.Filesystem
{
    public interface IVirtualFileSystem: IDisposable
    {
		string MountingPoint { get; }

		void Initialize();

        void Shutdown();
    }
}
