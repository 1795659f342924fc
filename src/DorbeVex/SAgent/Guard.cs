/*
 * Argument checks that throw at once with the parameter's name: ArgumentNullException for null,
 * ArgumentException for a null or empty string, and ArgumentOutOfRangeException for a value not
 * above zero.
 */
using System;

namespace DorbeVex.SAgent
{
    public static class Guard
    {
        public static void AgainstNull<T>(T value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }

        public static void AgainstNullOrEmpty(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("Value must not be null or empty.", name);
        }

        public static void AgainstLessOrEqualsZerro(long value, string name)
        {
            // Zero and negatives fail; 1 passes.
            if (value <= 0)
                throw new ArgumentOutOfRangeException(name, value, "Value must be greater than zero.");
        }
    }
}
