/*
 * Awaits a task but gives up with a TimeoutException if it has not finished within the given time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace VELVARIA.Core.Utils.Extentsions
{
   public static class TaskExtension
    {
        /// <summary>
        /// Отмена таска
        /// </summary>
        /// <param name="task"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                // The task races a delay. If the task wins, the delay is cancelled to stop its
                // timer, and the task is awaited so its own exception or cancellation reaches the
                // caller. On timeout the task itself is not cancelled and keeps running.
                var completedTask = await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token));
                if (completedTask == task)
                {
                    timeoutCancellationTokenSource.Cancel();
                    await task;
                }
                else
                {
                    throw new TimeoutException("The operation has timed out.");
                }
            }
        }
    }
}
