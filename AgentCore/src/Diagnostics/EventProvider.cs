/*
 * Chooses which Windows event log GetLastMessagesFromEventLog reads from.
 */
namespace Agent.Core.Diagnostics
{
    public enum EventProvider
    {
        System,
        Application
    }
}
