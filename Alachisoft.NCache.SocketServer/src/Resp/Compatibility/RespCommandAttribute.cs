using System;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// AllowMultiple is false, so aliases go into the one attribute's name list rather than into
    /// repeated attributes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class RespCommandAttribute : Attribute
    {
        public RespCommandAttribute(params string[] names)
        {
            Names = names;
        }

        /// <summary>The Redis names this method answers to, which lets several
        /// names share one handler.</summary>
        public string[] Names { get; }
    }
}
