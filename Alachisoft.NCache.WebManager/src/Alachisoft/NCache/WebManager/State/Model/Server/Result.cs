namespace Alachisoft.NCache.WebManager.State.Model.Server
{
    /// <summary>What a page handler answers a script with: the outcome ("Success", "Failure") and its message.</summary>
    public class Result<TStatus, TMessage>
    {
        public Result(TStatus status, TMessage message)
        {
            Status = status;
            Message = message;
        }

        public TStatus Status { get; }

        public TMessage Message { get; }
    }
}
