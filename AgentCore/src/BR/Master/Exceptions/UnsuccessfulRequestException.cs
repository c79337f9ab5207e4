using System;
using System.Net;

namespace BR.Master.Exceptions
{
    public class UnsuccessfulRequestException : Exception
    {
        /// <summary>
        /// The message ends with the status, for example "Push failed. Code: NotFound".
        /// </summary>
        public UnsuccessfulRequestException(HttpStatusCode statusCode, string message)
            : base($"{message}. Code: {statusCode}")
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}
