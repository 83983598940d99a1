namespace Alachisoft.NCache.Runtime.Exceptions
{
    /// <summary>The server the operation is meant for is not running.</summary>
    public class MemberIsStoppedException : OperationFailedException
    {
        public MemberIsStoppedException(string message) : base(message)
        {
        }
    }
}
