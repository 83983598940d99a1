using System;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>A Redis feature this bridge deliberately does not
    /// implement. Refusing with a clear, stable reason is the contract;
    /// faking the feature would be worse, because a script or a client
    /// would then depend on a guess.</summary>
    [System.Serializable]
    internal sealed class RespNotSupportedException : Exception
    {
        /// <summary>
        /// The message reads, for example, "unsupported command 'SAVE': " followed by the reason;
        /// Command and Reason are kept apart for callers that build their own reply.
        /// </summary>
        public RespNotSupportedException(string command, string reason)
            : base(string.Concat("unsupported command '", command,
                "': ", reason))
        {
            Command = command;
            Reason = reason;
        }

        public string Command { get; }

        public string Reason { get; }
    }

    internal static class RespNotSupported
    {
        /// <summary>The exception for a command that is refused, carrying
        /// the stable reason the registry records for it.</summary>
        public static RespNotSupportedException For(string command)
        {
            // A command the registry gives no reason for still refuses, with this generic text.
            return new RespNotSupportedException(command,
                RespUnsupported.ReasonFor(command)
                    ?? "not supported in NCache");
        }
    }
}
