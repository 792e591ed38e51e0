/*
 * A background loop that calls onTimedout every few seconds. The poll reports back: each failure
 * doubles the wait before the next poll, up to ten minutes, and a success restores it.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A polling thread.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>The poll itself.</summary>
        public Action onTimedout;

        private readonly ManualResetEventSlim stop = new ManualResetEventSlim(false);
        private int seconds;
        private volatile int wait;

        /// <summary>
        /// Polls every given number of seconds; zero or less polls never.
        /// </summary>
        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling Start " + seconds);
            if (seconds <= 0)
            {
                return;
            }
            this.seconds = seconds;
            wait = seconds;
            new Thread(loop) { IsBackground = true, Name = "SOLNOTECPolling" }.Start();
        }

        /// <summary>The poll was answered.</summary>
        public void Succeeded()
        {
            wait = seconds;
        }

        /// <summary>The poll failed: the next one waits twice as long, up to ten minutes.</summary>
        public void Failed()
        {
            wait = Math.Max(seconds, Math.Min(600, wait * 2));
            onConsole?.Invoke("SOLNOTECPolling Failed, next poll in " + wait);
        }

        private void loop()
        {
            while (!stop.Wait(TimeSpan.FromSeconds(wait)))
            {
                try
                {
                    onTimedout?.Invoke();
                }
                catch (Exception e)
                {
                    onException?.Invoke("SOLNOTECPolling", e);
                }
            }
        }

        public void Dispose()
        {
            stop.Set();
        }
    }
}
