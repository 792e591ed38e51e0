/*
 * A producer-consumer queue: items are handed in from any thread and passed, in order and one at
 * a time, to onDequeued on the queue's own worker thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A bounded queue with its own worker thread.
    /// </summary>
    public class PCQueue<T>
    {
        /// <summary>Called on the worker thread with each item, in the order they came.</summary>
        public Action<T> onDequeued;

        private readonly Queue<T> items = new Queue<T>();
        private readonly int capacity;
        private bool stopped;
        private bool drain;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.capacity = capacity;
            new Thread(work) { IsBackground = true, Name = name, Priority = priority }.Start();
        }

        /// <summary>
        /// Queues an item; false when the queue is full or stopped.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            lock (items)
            {
                if (stopped || items.Count >= capacity)
                {
                    return false;
                }
                items.Enqueue(item);
                Monitor.Pulse(items);
                return true;
            }
        }

        /// <summary>
        /// Drops the items still waiting.
        /// </summary>
        public void Clear()
        {
            lock (items)
            {
                items.Clear();
            }
        }

        /// <summary>
        /// Takes no more items and ends the worker, after the waiting items where finish is set.
        /// </summary>
        public void Stop(bool finish)
        {
            lock (items)
            {
                stopped = true;
                drain = finish;
                Monitor.PulseAll(items);
            }
        }

        private void work()
        {
            while (true)
            {
                T item;
                lock (items)
                {
                    while (items.Count == 0 && !stopped)
                    {
                        Monitor.Wait(items);
                    }
                    if (items.Count == 0 || (stopped && !drain))
                    {
                        return;
                    }
                    item = items.Dequeue();
                }
                try
                {
                    onDequeued?.Invoke(item);
                }
                catch (Exception)
                {
                    // one failing item does not end the worker
                }
            }
        }
    }
}
