using System;

namespace Alachisoft.NCache.Common.Communication.Exceptions
{
    /// <summary>A communication channel could not be opened or used.</summary>
    public class ChannelException : Exception
    {
        public ChannelException(string message) : base(message) { }
    }
}
