using System;
using System.Runtime.InteropServices;

namespace CoreData.Desktop.Engine.FileSystem
{
    /// <summary>
    /// The driver carries a context as a plain pointer: a managed object is kept alive behind a
    /// GCHandle from Allocate until Deallocate.
    /// </summary>
    public static class UserContextExtensions
    {
        public static IntPtr Allocate(this object context)
        {
            return GCHandle.ToIntPtr(GCHandle.Alloc(context));
        }

        public static bool IsZero(this IntPtr pointer)
        {
            return pointer == IntPtr.Zero;
        }

        /// <summary>
        /// IntPtr.Zero gives null.
        /// </summary>
        public static T To<T>(this IntPtr pointer) where T : class
        {
            return pointer == IntPtr.Zero ? null : (T)GCHandle.FromIntPtr(pointer).Target;
        }

        /// <summary>
        /// Does nothing for IntPtr.Zero; the caller clears the pointer it freed.
        /// </summary>
        public static void Deallocate(this IntPtr pointer)
        {
            if (pointer != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(pointer).Free();
            }
        }
    }
}
