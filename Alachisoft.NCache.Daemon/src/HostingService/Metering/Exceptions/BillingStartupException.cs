/*
 * Signals that billing could not start, carrying only a message.
 */
using System;

namespace Alachisoft.NCache.HostingService.Metering.Exceptions
{
    internal class BillingStartupException : Exception
    {
        public BillingStartupException(string message) : base(message) { }
    }
}
