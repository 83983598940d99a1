namespace Alachisoft.NCache.Common.ResponseSerialization
{
    /// <summary>What a command handler replies: a response part of a type, or an exception.</summary>
    public class ResponseOptions
    {
        public object Response { get; set; }

        public System.Exception Exception { get; set; }

        public long RequestId { get; set; }

        public int CommandId { get; set; }

        public Protobuf.Response.Type ResponseType { get; set; }
    }
}
