/*
 * Reports whether the current process runs elevated: on Unix by comparing the user name with root,
 * elsewhere by checking the current Windows identity for the built-in Administrators role.
 */
using System;
using System.Security.Principal;

namespace CoreData.Common.Utils
{
    public static class AdminCheck
    {
        /// <summary>
        /// True when the process runs elevated (Administrators role; root elsewhere).
        /// </summary>
        public static bool IsRunningAsAdmin()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return Environment.UserName == "root";
            }
            // The identity holds an OS token handle, so it is disposed as soon as the role check
            // returns.
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
