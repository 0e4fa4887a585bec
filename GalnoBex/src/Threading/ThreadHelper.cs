/*
 * Extension methods that dispose System.Threading.Timer instances and block until their pending
 * callbacks have finished. Each timer gets its own AutoResetEvent through
 * Timer.Dispose(WaitHandle), which the runtime signals once that timer's callbacks are done. The
 * single-timer overloads wrap the timer in a one-item list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalnoBex.Threading
{
    // extensions that dispose timers and can wait for them to complete before returning
    public static class ThreadHelper
    {
        public static void DisposeAndWait(this System.Threading.Timer timer)
        {
            DisposeAndWait(new List<System.Threading.Timer>() { timer });
        }

        /// <summary>
        /// Waits with no timeout, so the call does not return while any timer's callback is still
        /// running. WaitAll accepts at most 64 handles.
        /// </summary>
        public static void DisposeAndWait(this List<System.Threading.Timer> timers)
        {
            List<WaitHandle> waitHandles = new List<WaitHandle>();
            
            foreach (System.Threading.Timer timer in timers)
            {
                WaitHandle waitHandle = new AutoResetEvent(false);

                timer.Dispose(waitHandle);

                waitHandles.Add(waitHandle);
            }

            WaitHandle.WaitAll(waitHandles.ToArray());
        }

        public static void DisposeAll(this List<System.Threading.Timer> timers)
        {
            foreach (System.Threading.Timer timer in timers)
            {
                timer.Dispose();
            }
        }

        public static void DisposeAndWait(this System.Threading.Timer timer, int timeoutMilliseconds)
        {
            DisposeAndWait(new List<System.Threading.Timer>() { timer }, timeoutMilliseconds);
        }

        /// <summary>
        /// Same as above, except that WaitAll gives up after timeoutMilliseconds. Its result is
        /// discarded, so callers cannot tell whether every callback finished.
        /// </summary>
        public static void DisposeAndWait(this List<System.Threading.Timer> timers, int timeoutMilliseconds)
        {
            List<WaitHandle> waitHandles = new List<WaitHandle>();

            foreach (System.Threading.Timer timer in timers)
            {
                WaitHandle waitHandle = new AutoResetEvent(false);

                timer.Dispose(waitHandle);

                waitHandles.Add(waitHandle);
            }

            WaitHandle.WaitAll(waitHandles.ToArray(), timeoutMilliseconds);
        }
    }
}
