using System;
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json;

namespace CoreData.Common
{
    public static class ErrorUtils
    {
        public const int MAX_RESPONSE_ERROR_LENGTH = 200;
        private static readonly ILog Log = LogManager.GetLogger(nameof(ErrorUtils));

        public static string AppendResponseBody(this string body, string prefix)
        {
            string errString;
            try
            {
                var result = JsonConvert.DeserializeObject<Dictionary<string, string>>(body);
                errString = result["error_message"];
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unable to format error message: {0}{1}{2}", body, Environment.NewLine, e);
                errString = "Unknown error";
            }

            if (errString.Length > MAX_RESPONSE_ERROR_LENGTH)
            {
                return prefix + "response body too long";
            }
            return prefix + errString;
        }
    }
}
