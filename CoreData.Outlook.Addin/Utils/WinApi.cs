using System;
using System.Runtime.InteropServices;

namespace CoreData.Outlook.Addin.Utils
{
    public static class WinApi
    {
        [DllImport("wininet.dll", EntryPoint = "InternetSetCookie", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool NativeInternetSetCookie(string url, string name, string data);

        /// <summary>
        /// Puts a cookie into the WinINet store that the embedded browser reads. False when it could
        /// not be set, including where WinINet is missing (not Windows).
        /// </summary>
        public static bool InternetSetCookie(string url, string name, string data)
        {
            try
            {
                return NativeInternetSetCookie(url, name, data);
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }
}
