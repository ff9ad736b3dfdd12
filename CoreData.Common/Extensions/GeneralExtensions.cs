using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CoreData.Common.Extensions
{
    public static class GeneralExtensions
    {
        /// <summary>
        /// Copies every file and subfolder of source into target, overwriting files of the same name.
        /// </summary>
        public static void CopyDirectoryRecursively(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                CopyDirectoryRecursively(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
        }

        /// <summary>
        /// Runs action on the control's UI thread; nothing happens once the control is disposed.
        /// </summary>
        public static void SafeInvoke(this Control control, Action action)
        {
            if (control == null || control.IsDisposed || control.Disposing)
            {
                return;
            }
            if (control.InvokeRequired)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// UTC in ISO 8601, escaped for a query string, e.g. 2024-01-31T12%3A00%3A00Z.
        /// </summary>
        public static string FormatDateForUriString(this DateTime date)
        {
            return Uri.EscapeDataString(date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The task's result, or a TimeoutException when it takes longer than timeout.
        /// </summary>
        public static async Task<T> Timeout<T>(this Task<T> task, TimeSpan timeout)
        {
            if (await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false) != task)
            {
                throw new TimeoutException($"The operation has timed out after {timeout}");
            }
            return await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Removes leading and trailing spaces from each name in a path, e.g. "\a \ b.txt " gives "\a\b.txt".
        /// </summary>
        public static string TrimFilename(this string path)
        {
            if (path == null)
            {
                return null;
            }
            var parts = path.Split('\\', '/').Select(part => part.Trim());
            var separator = path.IndexOf('\\') >= 0 ? '\\' : '/';
            return string.Join(separator.ToString(), parts);
        }
    }
}
