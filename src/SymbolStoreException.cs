/*
 * Provides an Exception subclass whose constructors pass an optional message to the base class.
 */
using System;

namespace PSSymbolStore
{
    public class SymbolStoreException : Exception
    {
        public SymbolStoreException ()
        { }

        public SymbolStoreException (string message)
            : base (message)
        { }

        /// <summary>
        /// Keeps the underlying failure as InnerException.
        /// </summary>
        public SymbolStoreException (string message, Exception innerException)
            : base (message, innerException)
        { }
    }
}
