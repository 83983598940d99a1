using System.Collections.Generic;

namespace Alachisoft.NCache.SocketServer.Resp.Compatibility
{
    /// <summary>
    /// OSS compatibility commands deliberately deferred from the first
    /// RESP implementation.  Forward declarations are side-effect free and let
    /// routes be added one feature file at a time without changing dispatch.
    /// Embedded scripting is outside the supported subset.
    /// </summary>
    internal interface IRespScriptingCommands
    {
        /// <summary>
        /// Scripting and functions reply "not supported". The _RO forms share the writable method,
        /// with readOnly set.
        /// </summary>
        [RespCommand("EVAL", "EVAL_RO")] RespReply Eval(byte[] script, IList<string> keys, IList<byte[]> arguments, bool readOnly) => throw RespNotSupported.For("EVAL");
        [RespCommand("EVALSHA", "EVALSHA_RO")] RespReply EvalSha(string sha1, IList<string> keys, IList<byte[]> arguments, bool readOnly) => throw RespNotSupported.For("EVALSHA");
        [RespCommand("SCRIPT")] RespReply Script(RespArgs args) => throw RespNotSupported.For("SCRIPT");
        [RespCommand("FUNCTION")] RespReply Function(RespArgs args) => throw RespNotSupported.For("FUNCTION");
        [RespCommand("FCALL", "FCALL_RO")] RespReply FunctionCall(string name, IList<string> keys, IList<byte[]> arguments, bool readOnly) => throw RespNotSupported.For("FCALL");
    }
}
