using System.Collections.Generic;
using System.Threading;

namespace RALMEDEX.DASLib.Utility
{
    /// <summary>
    /// A thread-safe queue of T[] chunks, whose QueueWaitHandle is signaled while data is queued.
    /// </summary>
    public class SecureQueue<T>
    {
        private readonly Queue<T[]> queue = new Queue<T[]>();
        private readonly ManualResetEvent dataEvent = new ManualResetEvent(false);
        private readonly int signalCount;

        /// <summary>
        /// signalCount is how many queued chunks signal QueueWaitHandle; name names the queue.
        /// </summary>
        public SecureQueue(int signalCount, string name)
        {
            this.signalCount = signalCount;
        }

        /// <summary>
        /// Signaled while data is queued.
        /// </summary>
        public WaitHandle QueueWaitHandle
        {
            get { return dataEvent; }
        }

        /// <summary>
        /// Adds a chunk at the end of the queue.
        /// </summary>
        public void Enqueue(T[] chunk)
        {
            lock (queue)
            {
                queue.Enqueue(chunk);
                if (queue.Count >= signalCount)
                {
                    dataEvent.Set();
                }
            }
        }

        /// <summary>
        /// Returns the oldest chunk, or null when the queue is empty. With resetWhenEmpty true,
        /// QueueWaitHandle is reset once the queue is empty.
        /// </summary>
        public T[] Dequeue(bool resetWhenEmpty)
        {
            lock (queue)
            {
                T[] chunk = queue.Count > 0 ? queue.Dequeue() : null;
                if (resetWhenEmpty && queue.Count == 0)
                {
                    dataEvent.Reset();
                }
                return chunk;
            }
        }

        /// <summary>
        /// Drops all queued chunks.
        /// </summary>
        public void Flush()
        {
            lock (queue)
            {
                queue.Clear();
                dataEvent.Reset();
            }
        }

        /// <summary>
        /// True when nothing is queued.
        /// </summary>
        public bool IsEmpty()
        {
            lock (queue)
            {
                return queue.Count == 0;
            }
        }

        /// <summary>
        /// True when data is queued within ms milliseconds.
        /// </summary>
        public bool WaitForData(int ms)
        {
            return dataEvent.WaitOne(ms);
        }
    }
}
