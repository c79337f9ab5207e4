using System;

namespace EvvivioRpa.Helpers.Pipes.Services.Exceptions;

/// <summary>
/// The web host of a browser could not be reached or dropped the connection.
/// </summary>
public class WebHostConnectException : Exception
{
    public WebHostConnectException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
