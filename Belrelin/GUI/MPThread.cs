/*
 * Runs work on the thread pool against a timeout and calls an optional callback when the time runs
 * out. The first two methods only stop waiting on timeout and let the work run on; the cancelable
 * one requests cancellation through a token and waits for the work to end. State-change runs are
 * serialized by one static semaphore shared by all callers.
 */
using Belrelin.Common;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Belrelin.GUI
{
    /// <summary>
    /// static method: ManagedTaskRunAsync
    /// </summary>
    public abstract class MPThread
    {
        /// <summary>
        /// tout_msec is in milliseconds, unlike the seconds of the other two methods. E.g. 5000
        /// with work lasting 8 s: the callback runs after about 5 s with parm and the work finishes
        /// later, unobserved. On time, awaiting the task rethrows any exception from fun.
        /// </summary>
        public static async Task ManagedTaskRunAsync(ParameterizedThreadStart fun, object parm, string task_name, uint tout_msec, ParameterizedThreadStart tout_cb = null)
        {
            Task task = Task.Run(() => fun(parm));

            Task completedTask = await Task.WhenAny(task, Task.Delay(TimeSpan.FromMilliseconds(tout_msec)));

            if (completedTask == task)
            {
                Console.WriteLine("Task completed in time");
                await task;
            }
            else
            {
                Console.WriteLine("Task timed out");
                MPLoggerService.LOG("main").Error("{0} timeout", task_name);
                tout_cb?.Invoke(parm);
            }
        }
        static SemaphoreSlim _state_task_semaphore = new SemaphoreSlim(1, 1);
        public static async Task StateChageTaskRunAsync(ThreadStart fun, uint tout_sec, ThreadStart tout_cb = null)
        {
            // Waits for any earlier state change to release, so a second call's fun starts only
            // after the first one finished or timed out.
            await _state_task_semaphore.WaitAsync();

            Task task = Task.Run(() => fun());
            Task completedTask;
            try
            {
            completedTask = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(tout_sec)));

            if (completedTask == task)
            {
                Console.WriteLine("Task completed in time");
            }
            else
            {
                Console.WriteLine("Task timed out");
                MPLoggerService.LOG("main").Error("{0} timeout", fun.Method.Name);
                tout_cb?.Invoke();
            }
            }
            finally
            {
            // Released after timeout too, so a timed-out fun may still be running when the next
            // state change starts. An exception from tout_cb still releases it.
            _state_task_semaphore.Release();
            }
            // Awaited outside the semaphore and only on the in-time path, so an exception from fun
            // reaches the caller without holding the semaphore.
            if (completedTask == task)
                await task;
        }

        public static async Task ManagedTaskRunCancelableAsync(Func<object, CancellationToken, Task> fun, object parm, int tout_sec, ParameterizedThreadStart tout_cb = null)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            // CancelAfter takes milliseconds, so tout_sec * 1000 fires together with the Delay
            // below; e.g. 3 gives 3000 ms.
            cancellationTokenSource.CancelAfter(tout_sec * 1000);

            Task task = Task.Run(() => fun(parm, cancellationTokenSource.Token));

            Task completedTask = await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(tout_sec)));

            if (completedTask == task)
            {
                Console.WriteLine("Task completed in time");
            }
            else
            {
                Console.WriteLine("Task timed out");
                MPLoggerService.LOG("main").Error("{0} timeout", fun.Method.Name);
                cancellationTokenSource.Cancel(); // 请求取消
                // Rethrows any exception other than cancellation raised by fun, so tout_cb is then not
                // reached.
                try
                {
                    // This wait lasts until fun returns, so a fun that ignores the token delays
                    // tout_cb until it finishes.
                    await task; // 等待任务完成（如果它可以被取消）
                }
                catch (OperationCanceledException)
                {
                }
                tout_cb?.Invoke(parm);
            }
        }
    }
}
