/*
 * Exception for errors the tool reports with its own message, optionally wrapping an underlying
 * exception.
 */
using System;

namespace Burst.Bcl
{
    internal class BclAppException : Exception
    {
        public BclAppException(string message) : base(message)
        {
        }

        public BclAppException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
