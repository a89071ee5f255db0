/*
 * Wraps a uint as an entity identifier with value equality, where 0 means empty and Default, value
 * 1, is the first non-empty ID.
 */
namespace Neon.Core.Entities
{
    public struct NetworkEntityID
    {
        public uint Value;

        public NetworkEntityID(uint value)
        {
            this.Value = value;
        }

        public bool IsEmpty() => Value == 0;

        /// <summary>
        /// Mutates in place, so on a struct copy the original stays unchanged.
        /// </summary>
        internal void Increment() => Value++;

        public override bool Equals(object obj)
        {
            // Anything that isn't a NetworkEntityID, null included, compares unequal.
            if (!(obj is NetworkEntityID)) { return false; }
            return this.Value == ((NetworkEntityID)obj).Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public static bool operator==(NetworkEntityID lhs, NetworkEntityID rhs)
        {
            return lhs.Value == rhs.Value;
        }

        public static bool operator !=(NetworkEntityID lhs, NetworkEntityID rhs)
        {
            return lhs.Value != rhs.Value;
        }

        public static NetworkEntityID Empty = new NetworkEntityID(0);

        internal static NetworkEntityID Default = new NetworkEntityID(1);
    }
}
