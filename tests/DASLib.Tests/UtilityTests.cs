/*
 * Checks SecureQueue's order and signaling and the three outcomes of WaitWithCondition.Wait, using
 * short waits.
 */
using System.Diagnostics;
using System.Threading;
using RALMEDEX.DASLib.Utility;
using Xunit;

namespace RALMEDEX.DASLib.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void SecureQueue_KeepsOrderAndSignalsWhileDataIsQueued()
        {
            // signalCount 1, so a single queued chunk sets the handle.
            SecureQueue<byte> queue = new SecureQueue<byte>(1, "test");
            Assert.False(queue.WaitForData(20));
            queue.Enqueue(new byte[] { 1 });
            queue.Enqueue(new byte[] { 2 });
            Assert.True(queue.QueueWaitHandle.WaitOne(0));
            Assert.Equal(new byte[] { 1 }, queue.Dequeue(true));
            // Dequeue(true) keeps the handle set while a chunk remains and resets it on the
            // dequeue that empties the queue.
            Assert.True(queue.QueueWaitHandle.WaitOne(0));
            Assert.Equal(new byte[] { 2 }, queue.Dequeue(true));
            Assert.False(queue.QueueWaitHandle.WaitOne(0));
            // An empty queue returns null.
            Assert.Null(queue.Dequeue(true));
            queue.Enqueue(new byte[] { 3 });
            Assert.True(queue.WaitForData(20));
            queue.Flush();
            Assert.True(queue.IsEmpty());
            Assert.False(queue.WaitForData(20));
        }

        [Fact]
        public void WaitWithCondition_SignaledWinsTimeoutGivesFalseConditionThrowsEarly()
        {
            ManualResetEvent handle = new ManualResetEvent(false);
            // Nothing sets the handle, so the wait ends after about 50 ms with false.
            Assert.False(WaitWithCondition.Wait(handle, 50, () => false));
            Stopwatch watch = Stopwatch.StartNew();
            // No timeout. The condition holds after 30 ms and is checked every 10 ms, so the wait
            // throws; the next line only guards against it hanging.
            Assert.Throws<WaitWithCondition.ConditionMetException>(() => WaitWithCondition.Wait(handle, Timeout.Infinite, () => watch.ElapsedMilliseconds > 30));
            Assert.True(watch.ElapsedMilliseconds < 30000);
            handle.Set();
            // An already signaled handle wins over a condition that holds.
            Assert.True(WaitWithCondition.Wait(handle, 50, () => true));
        }
    }
}
