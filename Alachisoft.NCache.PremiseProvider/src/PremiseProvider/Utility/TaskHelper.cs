/*
 * Helpers that run a delegate on a thread-pool task and return it. Cancellation is checked only
 * once, before the work starts.
 */
using System.Threading;
using System.Threading.Tasks;
using System;


namespace Alachisoft.NCache.PremiseProvider.Utility
{
    public class TaskHelper
    {
        /// <summary>
        /// Checks the token only once: if it is already cancelled, a cancelled task is returned and
        /// the action never runs. Otherwise StartNew is called without the token, so later
        /// cancellation does not stop it.
        /// </summary>
        public static Task<TResult> RunTaskAsync<TResult>(Func<TResult> action,CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled<TResult>(cancellationToken);
            return Task.Factory.StartNew(action);
        }

        /// <summary>
        /// Same single cancellation check as the generic overload, for actions that return nothing.
        /// </summary>
        internal static Task RunTaskAsync(Action action, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return Task.FromCanceled(cancellationToken);
            return Task.Factory.StartNew(action);
        }

        /// <summary>
        /// Runs the function on the thread pool, and because of ConfigureAwait(false) the
        /// continuation does not resume on the caller's context; exceptions from the function
        /// surface when the result is awaited.
        /// </summary>
        internal static async Task<TReturn> MakeAwaitable<TReturn>(Func<TReturn> func)
        {
            var task = Task.Run(func);
            return await task.ConfigureAwait(false);
        }

        internal static async Task MakeAwaitable(Action action)
        {
            var task = Task.Run(action);
            await task.ConfigureAwait(false);
        }
    }
}
