/*
 * Connection states that GameClient reports through Status and its connect and disconnect events.
 */
namespace Neon.Core.Client
{
    public enum ConnectionStatus
    {
        Connecting = 0,
        Connected = 1,
        Disconnected = 2,
        TimedOut = 3,
        Denied = 4,
        Error = 5,
    }
}
