namespace BR.Master.Enum
{
    public enum ConnectionStatus
    {
        Disconnected,
        /// <summary>
        /// Between Disconnected and Connected while a connection is being made.
        /// </summary>
        WaitingForConnection,
        Connected
    }
}
