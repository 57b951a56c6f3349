/*
 * Awaitable manual-reset signal: WaitAsync hands out the current task, Set completes it, and Reset
 * installs a fresh uncompleted source.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Evdara.WifiAgent
{
    public class AsyncManualResetEvent
    {
        private volatile TaskCompletionSource<bool> tcs;
        public AsyncManualResetEvent(bool initialState = false)
        {
            // Keeps Set from running waiters' continuations inline on its caller's thread.
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (initialState)
            {
                tcs.TrySetResult(true);
            }
        }
        public Task WaitAsync() { return tcs.Task; }
        public void Set() { tcs.TrySetResult(true); }
        public void Reset()
        {
            while (true)
            {
                var t = tcs;
                // If still unset, there is nothing to do; otherwise swap atomically, retrying if
                // another thread replaced the source first.
                if (!t.Task.IsCompleted ||
                    Interlocked.CompareExchange(ref tcs, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), t) == t)
                    return;
            }
        }
    }
}
