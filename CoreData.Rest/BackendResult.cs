/*
 * Holds the outcome of a backend call, meaning a status, an optional error message and the HTTP
 * code if one was received; Success and Error build the two kinds.
 */
using System.Net;

using CoreData.Rest;

namespace CoreData.Rest
{
    public class BackendResult
    {
        public Status Status { get; set; }
        public string ErrorMessage { get; set; }
        public HttpStatusCode? ResponseCode { get; set; }

        public static BackendResult Success(HttpStatusCode code)
        {
            return new BackendResult {Status = Status.OK, ResponseCode = code};
        }

        public static BackendResult Error(string message, HttpStatusCode? code)
        {
            return new BackendResult {Status = Status.Error, ErrorMessage = message, ResponseCode = code};
        }
    }
}
