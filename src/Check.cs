using System;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// State checks.
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// Throws <see cref="InvalidOperationException"/> with the message when the value is null.
        /// </summary>
        public static void NotNull(object value, string message)
        {
            if (value == null)
            {
                throw new InvalidOperationException(message);
            }
        }
    }
}
