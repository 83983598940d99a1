/*
 * Reports an operation's success flag together with any exception.
 */
using System;

namespace Alachisoft.NCache.PremiseProvider
{
    public class OperationStatus
    {
        public bool Status { get; internal set; }
        public Exception Exception { get; set; }
    }

}
