/*
 * Sends the Windows version, platform bitness and .NET version to the server's reporting endpoint
 * as a GET query string. The model exposes itself as query parameters, which are URL-encoded and
 * appended to the base URI after api/v2/reporting/systemInfo/. Request failures are logged and
 * swallowed, so the public method completes and logs its done message either way.
 */
using CoreData.Common;
using CoreData.Common.SystemInformation;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;

namespace CoreData.Desktop.Reporters
{
    public class SystemInformationReporter(ISystemInformation systemInformation) : ISystemInformationReporter
    {
        #region Constants

        private static readonly ILog Log = LogManager.GetLogger(@"SystemInformationReporter");

        #endregion


        #region Private Fields

        private readonly ISystemInformation _sysInfo = systemInformation;

        #endregion


        #region Public API

        public async Task ReportSystemInformationAsync(string coredataURL)
        {
            var systemInformationModel = new SystemInformationModel()
            {
                WindowsVersion = _sysInfo.WindowsVersion,
                Platform = _sysInfo.PlatformBitness,
                DotNetVersion = _sysInfo.DotNetVersion
            };

            await ReportSystemInformation(systemInformationModel, coredataURL);

            Log.Info("Done reporting system information");
        }

        #endregion


        #region Private Methods

        private async Task ReportSystemInformation(IQuerySerializable information, string coredataUrl)
        {
            var parameters = information.QueryParameters;

            var request = WebRequest.Create($"{UrlHelper.BaseURI(coredataUrl)}api/v2/reporting/systemInfo/"
                                            + DictionaryToQueryString(parameters));
            try
            {
                // The response body is never read; the response is only disposed so the connection
                // is released.
                var response = await request.GetResponseAsync();
                response.Dispose();
            }
            catch (System.Exception e)
            {
                Log.Error("Unable to report system information", e);
            }
        }

        /// <summary>
        /// A null or empty dictionary gives no query string at all. A dictionary whose keys all
        /// have empty value lists still gives a lone "?".
        /// </summary>
        private string DictionaryToQueryString(IDictionary<string, IEnumerable<string>> dictionary)
        {
            if (dictionary != null && dictionary.Any())
            {
                return "?" + NotEmptyDictionaryToParameters(dictionary);
            }

            return string.Empty;
        }

        private string NotEmptyDictionaryToParameters(IDictionary<string, IEnumerable<string>> dictionary)
        {
            // Each value of a key becomes its own pair, so keys repeat. For example, {"a":
            // ["1","2"], "b c": ["x"]} gives a=1&a=2&b+c=x, because UrlEncode writes a space as +.
            // A key with no values contributes nothing.
            var parameters = dictionary.Keys.SelectMany(key => dictionary[key], (key, value) =>
                $"{HttpUtility.UrlEncode(key)}={HttpUtility.UrlEncode(value)}");
            return string.Join(@"&", parameters);
        }

        #endregion
    }
}
