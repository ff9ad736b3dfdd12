/*
 * Holds Win32 system error codes as uint constants, not listed in numeric order. ERROR_FILE_EXISTS
 * (80) and ERROR_ALREADY_EXISTS (183) are separate codes, so a check for one does not match the
 * other.
 */
namespace CoreData.Desktop.Engine
{
    // see https://docs.microsoft.com/en-us/windows/desktop/Debug/system-error-codes
    public static class WinErrors
    {
        public const uint ERROR_FILE_NOT_FOUND = 2;
        public const uint ERROR_PATH_NOT_FOUND = 3;
        public const uint ERROR_ACCESS_DENIED = 5;
        public const uint ERROR_OPEN_FAILED = 110;
        public const uint ERROR_FILE_EXISTS = 80;
        public const uint ERROR_INVALID_TARGET_HANDLE = 114;
        public const uint ERROR_ALREADY_EXISTS = 183;
        public const uint ERROR_NET_WRITE_FAULT = 88;
        public const uint ERROR_DISK_FULL = 112;
        public const uint ERROR_READ_FAULT = 30;
        public const uint ERROR_WRITE_FAULT = 29;
        public const uint ERROR_BAD_ENVIRONMENT = 10;
        public const uint ERROR_NOT_READY = 21;
    }
}
