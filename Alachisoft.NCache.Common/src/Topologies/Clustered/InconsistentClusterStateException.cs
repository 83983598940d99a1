/*
 * Exception raised when discovery reports describe cluster splits that conflict with each other.
 */
namespace Alachisoft.NCache.Common.Topologies.Clustered
{
    public class InconsistentClusterStateException : System.Exception
    {
        public InconsistentClusterStateException() : base() { }

        public InconsistentClusterStateException(string message) : base(message) { }
        public InconsistentClusterStateException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
