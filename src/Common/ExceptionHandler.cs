using System;

namespace ZalleNo.Common
{
    /// <summary>
    /// Contains logic to classify exceptions.
    /// </summary>
    public static class ExceptionHandler
    {
        /// <summary>
        /// Determines whether the exception is fatal. A fatal exception always needs to be rethrown.
        /// </summary>
        public static bool IsFatal(Exception ex)
        {
            // Null is treated as non-fatal so callers can pass any caught value without checking.
            if (ex == null)
            {
                return false;
            }

            // Only these two types count as fatal. Every other exception may be swallowed by
            // callers.
            return (ex is OutOfMemoryException || ex is StackOverflowException);
        }
    }
}
