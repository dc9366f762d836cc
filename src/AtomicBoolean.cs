using System.Threading;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// A boolean changed atomically in place; its default value is false.
    /// </summary>
    public struct AtomicBoolean
    {
        private int _value;

        public bool Value => Volatile.Read(ref _value) != 0;

        /// <summary>
        /// Sets the value and returns the old one.
        /// </summary>
        public bool GetAndSet(bool value)
        {
            return Interlocked.Exchange(ref _value, value ? 1 : 0) != 0;
        }

        /// <summary>
        /// Sets the value to update when it is expected; returns true when it did.
        /// </summary>
        public bool CompareAndSet(bool expected, bool update)
        {
            int expectedValue = expected ? 1 : 0;
            return Interlocked.CompareExchange(ref _value, update ? 1 : 0, expectedValue)
                == expectedValue;
        }
    }
}
