/*
 * Lazy computes the id on first use and caches it for this instance. The sources are tried in
 * order, and an exception while reading WMI or the file is logged and skipped.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using CoreData.Common.Extensions;
using log4net;

namespace CoreData.Common.SystemInformation
{
    /// <summary>
    /// A stable id of this machine: an MD5 of the board UUID (WMI), else of /etc/machine-id, else of
    /// the machine name.
    /// </summary>
    public class HardwareIdProvider : IHardwareIdProvider
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        private readonly Lazy<string> _hardwareId = new Lazy<string>(Calculate);

        public string HardwareId => _hardwareId.Value;

        private static string Calculate()
        {
            // WMI is skipped on Unix; elsewhere an exception from the query is logged and gives
            // null.
            var source = Environment.OSVersion.Platform == PlatformID.Unix ? null : Log.Swallow(ReadBoardUuid);
            // A blank UUID also falls through, so the file is tried on any platform where it
            // exists.
            if (string.IsNullOrWhiteSpace(source) && File.Exists("/etc/machine-id"))
            {
                source = Log.Swallow(() => File.ReadAllText("/etc/machine-id").Trim());
            }
            if (string.IsNullOrWhiteSpace(source))
            {
                source = Environment.MachineName;
            }

            using (var md5 = MD5.Create())
            {
                // The hash is written as 32 uppercase hex digits with the dashes removed, e.g.
                // bytes 0A-1B become 0A1B.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", string.Empty);
            }
        }

        private static string ReadBoardUuid()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
            {
                foreach (var item in searcher.Get())
                {
                    // Only the first result is used.
                    return item["UUID"]?.ToString();
                }
            }
            return null;
        }
    }
}
