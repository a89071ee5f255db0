namespace Neon.Core.Utils
{
    /// <summary>
    /// Used for representing sequence message ids that roll over
    /// after 65535.
    /// </summary>
    public struct SequenceNumber
    {
        /// <summary>
        /// The internal full sequence id.
        /// </summary>
        public ushort Value;

        /// <summary>
        /// Increments the sequence.
        /// </summary>
        public void Increment()
        {
            Value++;
        }

        /// <summary>
        /// Decrements the sequence.
        /// </summary>
        public void Decrement()
        {
            Value--;
        }

        /// <summary>
        /// Tests the underlying value for equality.
        /// </summary>
        /// <param name="obj">
        /// The other object to test.
        /// </param>
        /// <returns>
        /// True, if the underlying values are equal, false otherwise.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (!(obj is SequenceNumber))
            {
                return false;
            }

            return Value == ((SequenceNumber)obj).Value;
        }

        /// <summary>
        /// Gets the hash code of the sequence number.
        /// </summary>
        /// <returns>
        /// The hashcode of the underlying sequence.
        /// </returns>
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <summary>
        /// Returns a string representation of the underlying value.
        /// </summary>
        /// <returns>
        /// A string representation of the underlying value.
        /// </returns>
        public override string ToString()
        {
            return Value.ToString();
        }

        #region Equality 
        /// <summary>
        /// Implicit conversion from index into sequence number.
        /// </summary>
        /// <param name="value">
        /// The value to convert.
        /// </param>
        /// <returns>
        /// A sequence number instance initialized to the underlying value.
        /// </returns>
        public static implicit operator SequenceNumber(ushort value)
        {
            SequenceNumber ss;
            ss.Value = value;
            return ss;
        }

        /// <summary>
        /// Implicit conversion from sequence number to index.
        /// </summary>
        /// <param name="sequence">
        /// The sequence number to convert.
        /// </param>
        /// <returns>
        /// The underlying value of the sequence.
        /// </returns>
        public static implicit operator ushort(SequenceNumber sequence)
        {
            return sequence.Value;
        }

        /// <summary>
        /// Strict equality comparison.
        /// </summary>
        /// <param name="lhs">
        /// Left hand side.
        /// </param>
        /// <param name="rhs">
        /// Right hand side.
        /// </param>
        /// <returns>
        /// True, if the underlying sequences are equal.
        /// </returns>
        public static bool operator ==(SequenceNumber lhs, SequenceNumber rhs)
        {
            return lhs.Value == rhs.Value;
        }

        /// <summary>
        /// Inequality comparison.
        /// </summary>
        /// <param name="lhs">
        /// Left hand side.
        /// </param>
        /// <param name="rhs">
        /// Right hand side.
        /// </param>
        /// <returns>
        /// True, if the underlying sequences are not equal
        /// </returns>
        public static bool operator !=(SequenceNumber lhs, SequenceNumber rhs)
        {
            return lhs.Value != rhs.Value;
        }

        /// <summary>
        /// Rollover-aware less than comparison.
        /// </summary>
        /// <param name="lhs">
        /// Left hand side. 
        /// </param>
        /// <param name="rhs">
        /// Right hand side.
        /// </param>
        /// <returns>
        /// True, if rhs is not strictly equal to lhs and lhs is not greater than rhs.
        /// </returns>
        public static bool operator <(SequenceNumber lhs, SequenceNumber rhs)
        {
            return (rhs.Value != lhs.Value) && ((lhs > rhs) == false);
        }

        /// <summary>
        /// Rollover-aware greater than comparison.
        /// </summary>
        /// <param name="lhs">
        /// Left hand side.
        /// </param>
        /// <param name="rhs">
        /// Right hand side.
        /// </param>
        /// <returns>
        /// True, if lhs > rhs as per both sequences being able to rollover.
        /// </returns>
        public static bool operator >(SequenceNumber lhs, SequenceNumber rhs)
        {
            ushort s1 = lhs.Value;
            ushort s2 = rhs.Value;

            return ((s1 > s2) && (s1 - s2 <= 32768)) ||
                ((s1 < s2) && (s2 - s1 > 32768));
        }

        /// <summary>
        /// Rollover-aware less than or equal to comparison.
        /// </summary>
        /// <param name="lhs">
        /// Left hand side.
        /// </param>
        /// <param name="rhs">
        /// Right hand side.
        /// </param>
        /// <returns>
        /// True, if rhs is strictly equal to lhs or lhs is not greater than rhs.
        /// </returns>
        public static bool operator <=(SequenceNumber lhs, SequenceNumber rhs)
        {
            return (lhs == rhs) || (lhs < rhs);
        }

        /// <summary>
        /// Rollover-aware greater than or equal to comparison.
        /// </summary>
        /// <param name="lhs">
        /// Left hand side.
        /// </param>
        /// <param name="rhs">
        /// Right hand side.
        /// </param>
        /// <returns>
        /// True, if rhs is strictly equal to lhs or lhs is greater than rhs.
        /// </returns>
        public static bool operator >=(SequenceNumber lhs, SequenceNumber rhs)
        {
            return (lhs == rhs) || (lhs > rhs);
        }
        #endregion
    }
}
