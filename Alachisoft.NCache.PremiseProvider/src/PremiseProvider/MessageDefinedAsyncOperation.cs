/*
 * Pairs a task with caller-supplied success and failure texts and reports one of them as its
 * string form.
 */
using System.Threading.Tasks;

namespace Alachisoft.NCache.PremiseProvider
{
    public struct MessageDefinedAsyncOperation:IAsyncOperation
    {
        public Task Task { get; set; }
        public string SuccessMessage { get; set; }
        public string FailureMessage { get; set; }
        public MessageDefinedAsyncOperation(Task task)
        {
            Task = task;
            SuccessMessage = string.Empty;
            FailureMessage = string.Empty;
        }
        public override string ToString()
        {
            // A missing task counts as a failure, so `ToString` never dereferences null. Both
            // texts default to empty strings, so an unset message yields "".
            if (Task == null || Task.IsFaulted)
                return this.FailureMessage;
            return this.SuccessMessage;
        }
    }
}
