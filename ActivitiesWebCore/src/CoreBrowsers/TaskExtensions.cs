/*
 * Blocks the calling thread until a task finishes. The task is awaited on a thread-pool thread,
 * which signals an event when done. Any failure is rethrown on the caller with its original stack
 * trace rather than wrapped.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Activities.Web.Core.CoreBrowsers
{
    public static class TaskExtensions
    {

        public static T GetTaskResultSync<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            using var resetEvent = new ManualResetEventSlim();
            ExceptionDispatchInfo? exception = null!;
            var result = default(T);

            // Awaiting inside Task.Run with ConfigureAwait(false) lets the await finish on the
            // pool. The continuation then does not need a synchronization context the blocked
            // caller may be holding.
            _ = Task.Run(async () =>
            {
                try
                {
                    result = await task.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    exception = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    resetEvent.Set();
                }
            });

            // If the token is cancelled, this throws OperationCanceledException. The task keeps
            // running and its result is discarded.
            resetEvent.Wait(cancellationToken);

            // Rethrows the task's own exception with its stack trace, not an AggregateException.
            exception?.Throw();

            // On success, result holds the task's value, which the worker set before signalling
            // the event.
            return result!;
        }

        public static T GetTaskResultSync<T>(this Task<T> task)
            => task.GetTaskResultSync(CancellationToken.None);

        /// <summary>
        /// Waits synchronously for the task to finish and rethrows its exception if the task is faulted.
        /// </summary>
        /// <param name="task">The Task, usually result of an async call</param>

        public static void TaskRunSync(this Task task)
        {
            using var resetEvent = new ManualResetEventSlim();
            ExceptionDispatchInfo? exception = null!;

            _ = Task.Run(async () =>
            {
                try
                {
                    await task.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    exception = ExceptionDispatchInfo.Capture(ex);
                }
                finally
                {
                    resetEvent.Set();
                }
            });

            // Has no token, so it waits for as long as the task runs.
            resetEvent.Wait();

            exception?.Throw();
        }

    }
}
