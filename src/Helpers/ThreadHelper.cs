using System;
using System.Threading;

namespace Welmelio.Helpers
{
    /// <summary>
    /// Runs event handlers away from the thread that raises them.
    /// </summary>
    public static class ThreadHelper
    {
        /// <summary>
        /// Queues the call on the thread pool and returns at once, so no handler runs under the
        /// caller's lock or holds up the timer or the packet thread. An exception thrown by the
        /// handler is caught here, so it cannot stop the others or end the process.
        /// </summary>
        public static void FireAndForget(Delegate handler, params object[] args)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (Exception)
                {
                    // a subscriber's fault is its own
                }
            });
        }
    }
}
