/*
 * Exception for browser errors, carrying a message and optionally a wrapped inner exception.
 */
using System;

namespace Activities.Web.Core.CoreBrowsers
{
    public sealed class CoreBrowserException : Exception
    {
        public CoreBrowserException(string message) : base(message) { }
        public CoreBrowserException(string message, Exception innerException) : base(message, innerException) { }
    }
}
