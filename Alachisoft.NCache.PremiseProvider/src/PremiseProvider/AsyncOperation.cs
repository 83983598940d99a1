/*
 * Turns a finished task into a user notification. `ToString` builds the lookup key from `Name`
 * plus a `_FAILURE` or `_SUCCESS` suffix and fills the template from `NotificationMessages` with
 * `Parameters`. On failure it appends the exception text on the next line.
 */
using System;
using System.Text;

using System.Threading.Tasks;
using Alachisoft.NCache.PremiseProvider.NotificationHandling;


namespace Alachisoft.NCache.PremiseProvider
{
    public struct AsyncOperation:IAsyncOperation
    {
        public Task Task { get; set; }
        internal string Name { get; set; }
        internal OperationType Type { get; set; }
        internal bool IsError { get; set; }
        internal string[] Parameters { get; set; }
        public override string ToString()
        {
            StringBuilder narrator = new StringBuilder();
            // Failure is chosen when the task faulted or `IsError` is set, so a task that
            // completed normally can still be reported as failed by setting `IsError`. For
            // example, `Name` "X" then looks up "X_FAILURE".
            if (Task.IsFaulted || IsError)
            {
                var failureMessage = NotificationMessages.GetNotificationMessage(Name + "_FAILURE", Parameters);
                narrator.Append(failureMessage);
                narrator.AppendLine();
                // A faulted Task wraps its error in an AggregateException, so the inner
                // exception's message is preferred and the outer message is used only when there
                // is no inner one. When `IsError` alone caused the failure branch,
                // `Task.Exception` is null and nothing is appended.
                narrator.Append(Task.Exception?.InnerException != null ? Task.Exception?.InnerException?.Message : Task.Exception?.Message);
            }
            else
            {
                var successMessage = NotificationMessages.GetNotificationMessage(Name + "_SUCCESS", Parameters);
                narrator.Append(successMessage);
                narrator.AppendLine();
            }
            return narrator.ToString();
        }
    }
}
