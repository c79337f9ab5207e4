/*
 * Carries the SignalR hub connection state when the link's status changes.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Agent.Core.EventArgs
{
    public class ConnectionStatusEventArgs : System.EventArgs
    {
        public HubConnectionState Status { get; set; }
    }
}
