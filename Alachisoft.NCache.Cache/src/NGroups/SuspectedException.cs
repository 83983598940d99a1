using System;

namespace Alachisoft.NGroups
{
    /// <summary>A member that a call was made to is suspected of having left the group.</summary>
    public class SuspectedException : Exception
    {
        public SuspectedException(string message) : base(message)
        {
        }
    }
}
