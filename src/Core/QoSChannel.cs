/*
 * Message delivery modes; GameClient casts them directly to the transport's QosType, so their
 * values must line up.
 */
namespace Neon.Core
{
    public enum QoSChannel
    {
        Reliable = 0,
        Unreliable = 1,
        UnreliableOrdered = 2,
    }
}
