/*
 * Exception for synchronization failures, created with or without an inner cause.
 */
using System;

namespace Alnotor.MobileSMARTS
{
    public class SyncException : Exception
    {
        public SyncException(string message)
            : base(message)
        {
        }
        public SyncException(string message, Exception exc)
            : base(message, exc)
        {
        }
    }
}
