using System;
using System.Threading;
using System.Threading.Tasks;

namespace DaltaRen.Shared.Infrastructure.Extensions
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Waits for the task until the token is cancelled; then throws <see cref="OperationCanceledException"/>
        /// (the task itself goes on).
        /// </summary>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            var cancelled = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }

            return await task.ConfigureAwait(false);
        }
    }
}
