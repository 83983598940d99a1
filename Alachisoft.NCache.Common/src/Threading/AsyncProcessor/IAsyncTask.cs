namespace Alachisoft.NCache.Common.Threading.AsyncProcessor
{
    /// <summary>
    /// A piece of work handed to a processor that runs it on its own thread.
    /// </summary>
    public interface IAsyncTask
    {
        void Process();
    }
}
