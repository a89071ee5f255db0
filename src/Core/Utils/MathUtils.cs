/*
 * Float helpers for clamping, for comparing within a tolerance, and for turning floats into
 * integers at a fixed step and back.
 */
namespace Neon.Core.Utils
{
    using System;

    public static class MathUtils
    {
        public static float Clamp(float value, float min, float max)
        {
            if (value <= min)
            {
                return min;
            }

            if (value >= max)
            {
                return max;
            }

            return value;
        }

        public static bool ApproximatelyEqual(float lhs, float rhs, float range = 0.001f)
        {
            // True if the two values are no further apart than range.
            return Math.Abs(rhs - lhs) <= range;
        }

        /// <summary>
        /// Rounds to the nearest multiple of precision: value 1.26 with precision 0.1 gives 13, and
        /// DecodeFloat turns that back into 1.3.
        /// </summary>
        public static int EncodeFloat(float value, float precision)
        {
            return (int)Math.Round(value / precision);
        }

        public static int EncodeFloat(float value, float min, float max, float precision)
        {
            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException();
            }

            if (max <= min)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Maps the value into 0..1 and divides precision by the same range, so the step stays
            // as given: min 0, max 10, precision 0.5 and value 7 give 0.7 / 0.05 = 14.
            value = (value - min) / (max - min);
            return EncodeFloat(value, precision / (max - min));
        }

        public static float DecodeFloat(int encoded, float precision)
        {
            return encoded * precision;
        }

        public static float DecodeFloat(int encoded, float min, float max, float precision)
        {
            if (max <= min)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Reverses the ranged encoding: 14 with min 0, max 10 and precision 0.5 decodes to
            // 0.7, which is scaled back to 7.
            var value = DecodeFloat(encoded, precision / (max - min));
            return min + (value * (max - min));
        }
    }
}
