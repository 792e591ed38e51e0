/*
 * Runs an action once after a delay, or again and again, until it is disposed.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A timer for one action.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer timer;

        /// <param name="action">What runs.</param>
        /// <param name="seconds">The delay, and the period where it repeats.</param>
        /// <param name="repeat">Runs every period, not only once.</param>
        /// <param name="startNow">Runs at once, not only after the first delay.</param>
        public SOLNOTECTimer(Action action, int seconds, bool repeat, bool startNow)
        {
            TimeSpan period = TimeSpan.FromSeconds(Math.Max(0, seconds));
            timer = new Timer(_ => action(), null, startNow ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Cancels what has not run yet.
        /// </summary>
        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
