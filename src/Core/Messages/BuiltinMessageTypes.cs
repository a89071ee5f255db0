namespace Neon.Core.Messages
{
    public enum BuiltinMessageTypes : ushort
    {
        ClientApproved = 0,
        ClientJoinedRoom = 1,
        ClientLeftRoom = 2,
        WorldSnapshot = 3,
        DestroyObjects = 4,
        AckSnapshot = 5,
        Ping = 6,
        Pong = 7,

        /// <summary>
        /// This enum defines messages that are built-in to Neon. This value represents the
        /// first number in the range of available IDs for use by the implementing project.
        /// You should use message IDs starting from this number for custom messages, with each enum representing
        /// a message type in a consecutively increasing order.
        /// </summary>
        CustomMessageTypeBegin = 8,
    }
}
