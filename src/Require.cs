using System;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class Require
    {
        /// <summary>
        /// Returns the value, or throws <see cref="ArgumentNullException"/> when it is null.
        /// </summary>
        public static T NotNull<T>(T value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            return value;
        }
    }
}
