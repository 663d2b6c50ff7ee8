/*
 * Tests TCPCommunication against a loopback TcpListener, with the accepted socket playing the
 * recorder, so a test can read what the library sends and write replies itself. Reports from the
 * library's callbacks are pushed into a BlockingCollection by Collect and taken in order by Next,
 * which fails the test when none comes within ReplyTimeout. xUnit builds a new instance for each
 * test, so every test gets its own listener, connection and report queue, and Dispose releases
 * them. Connect must run before RecorderReceives or RecorderSends, because it sets the recorder
 * socket.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using Xunit;

namespace RALMEDEX.DASLib.Tests
{
    /// <summary>
    /// Each test opens a loopback TcpListener that plays the recorder.
    /// </summary>
    public class CommunicationTests : IDisposable
    {
        /// <summary>
        /// ReplyTimeout bounds waits that should succeed; NoReplyTimeout is short so that tests
        /// where the recorder stays silent time out quickly.
        /// </summary>
        private const int ReplyTimeout = 10000;
        private const int NoReplyTimeout = 200;
        /// <summary>
        /// Port 0 lets the system pick a free port, which Address reads back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly TCPCommunication comm = new TCPCommunication();
        private readonly BlockingCollection<ICommunicationReport> reports = new BlockingCollection<ICommunicationReport>();
        /// <summary>
        /// Stays null until Connect accepts, so Dispose checks it for tests that never connect.
        /// </summary>
        private Socket recorder;

        public CommunicationTests()
        {
            listener.Start();
        }

        public void Dispose()
        {
            comm.Dispose();
            if (recorder != null)
            {
                recorder.Dispose();
            }
            listener.Stop();
        }

        private string Address(string host)
        {
            // For example, host "localhost" and port 50123 give "localhost:50123".
            return host + ":" + ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private bool Collect(ICommunicationReport report)
        {
            reports.Add(report);
            // Returning false asks for no further reports for that command.
            return false;
        }

        private ICommunicationReport Next()
        {
            ICommunicationReport report;
            Assert.True(reports.TryTake(out report, ReplyTimeout), "no report came");
            return report;
        }

        private void Connect(string host = "127.0.0.1")
        {
            comm.Connect(Address(host), Collect, null, ReplyTimeout);
            // The accepted socket becomes the recorder side. The ConnectOK report is checked only
            // after the accept.
            recorder = listener.AcceptSocket();
            Assert.Equal(CommunicationResult.ConnectOK, Next().Result);
        }

        private string RecorderReceives()
        {
            byte[] buf = new byte[1024];
            // Decodes only the count Receive returned, at most 1024 bytes per call.
            return Encoding.ASCII.GetString(buf, 0, recorder.Receive(buf));
        }

        private void RecorderSends(string text)
        {
            recorder.Send(Encoding.ASCII.GetBytes(text));
        }

        private void Execute(string text, int timeout)
        {
            comm.Execute(Encoding.ASCII.GetBytes(text), Collect, null, timeout);
        }

        private static string Text(ICommunicationReport report)
        {
            // Checks the result first, so a timeout or failure report fails the test on its result
            // rather than at decoding.
            Assert.Equal(CommunicationResult.ReceiveOK, report.Result);
            return Encoding.ASCII.GetString(report.Data);
        }

        [Fact]
        public void Connect_ReportsOkThenFailedWhereNothingListensAndThrowsOnMalformedString()
        {
            Connect();
            Assert.True(comm.Connected);
            // With the listener stopped, nothing accepts at that port, so the second connection
            // must report ConnectFailed.
            listener.Stop();
            TCPCommunication other = new TCPCommunication();
            other.Connect(Address("127.0.0.1"), Collect, null, ReplyTimeout);
            Assert.Equal(CommunicationResult.ConnectFailed, Next().Result);
            // Without a colon, TCPConnection.Create gets -1 from LastIndexOf and Substring throws;
            // the test expects this from Connect itself.
            Assert.ThrowsAny<Exception>(() => other.Connect("no port", Collect, null, ReplyTimeout));
        }

        [Fact]
        public void Execute_DeliversReplyAndNextChunkWhileCallbackAsksForMore()
        {
            Connect();
            // After Add, Count is 1 for the first report, so the callback returns true and asks
            // for more; at 2 it returns false.
            comm.Execute(Encoding.ASCII.GetBytes("STATUS"), report => { reports.Add(report); return reports.Count < 2; }, null, ReplyTimeout);
            Assert.Equal("STATUS", RecorderReceives());
            RecorderSends("FIRST");
            Assert.Equal("FIRST", Text(Next()));
            // SECOND is sent only after FIRST was delivered, so TCP cannot merge the two into one
            // chunk.
            RecorderSends("SECOND");
            Assert.Equal("SECOND", Text(Next()));
        }

        [Fact]
        public void Execute_ReportsReceiveTimeoutToEachCommandWhenRecorderIsSilent()
        {
            // Spare pool threads, so that the two receive workers wait at the same time.
            ThreadPool.SetMinThreads(16, 16);
            Connect();
            // Two silent commands in a row; each must get its own ReceiveTimeout.
            Execute("STATUS", NoReplyTimeout);
            Execute("STATUS", NoReplyTimeout);
            Assert.Equal(CommunicationResult.ReceiveTimeout, Next().Result);
            Assert.Equal(CommunicationResult.ReceiveTimeout, Next().Result);
        }

        [Fact]
        public void Execute_WithoutCallbackOutlivesItsSendTimeout()
        {
            Connect();
            // 1 << 27 is 134,217,728 bytes, which the recorder never reads, so the send cannot
            // finish in 200 ms. With no callback there is nothing to assert: the test passes when
            // three timeouts (600 ms) go by without an exception.
            comm.Execute(new byte[1 << 27], null, null, NoReplyTimeout);
            Thread.Sleep(NoReplyTimeout * 3);
        }

        [Fact]
        public void Execute_AndPseudoExecute_ThrowNotConnectedBeforeConnect()
        {
            NotConnectedException ex = Assert.Throws<NotConnectedException>(() => Execute("STATUS", ReplyTimeout));
            Assert.False(string.IsNullOrEmpty(ex.Message));
            Assert.Throws<NotConnectedException>(() => comm.PseudoExecute(new byte[0], Collect, null, ReplyTimeout));
        }

        [Fact]
        public void Execute_ReportsReceiveFailedAndOnDisconnectedWhenRecorderCloses()
        {
            ManualResetEvent disconnected = new ManualResetEvent(false);
            // The handler is attached before Connect, so it sees the disconnect.
            comm.OnDisconnected += (sender, e) => disconnected.Set();
            Connect();
            Execute("STATUS", ReplyTimeout);
            RecorderReceives();
            // The library's pending receive then ends with 0 bytes, for which
            // TCPConnection.EndReceive raises OnDisconnected; the report is expected as
            // ReceiveFailed.
            recorder.Close();
            Assert.Equal(CommunicationResult.ReceiveFailed, Next().Result);
            Assert.True(disconnected.WaitOne(ReplyTimeout));
        }

        [Fact]
        public void PseudoExecute_DeliversDataTheRecorderSendsUnasked()
        {
            Connect();
            // An empty command waits for data that the recorder sends unasked.
            comm.PseudoExecute(new byte[0], Collect, null, ReplyTimeout);
            RecorderSends("EVENT");
            Assert.Equal("EVENT", Text(Next()));
        }

        [Fact]
        public void Disconnect_ReportsOkAndAllowsConnectingAgain()
        {
            Connect();
            comm.Disconnect(true, Collect, null, ReplyTimeout);
            Assert.Equal(CommunicationResult.DisconnectOK, Next().Result);
            Assert.False(comm.Connected);
            // Releases the old server socket before Connect overwrites the field with a new one.
            recorder.Dispose();
            Connect();
            Execute("STATUS", ReplyTimeout);
            RecorderSends(RecorderReceives());
            Assert.Equal("STATUS", Text(Next()));
        }

        [Fact]
        public void SyncExecute_ReturnsNullWhenRecorderIsSilentThenTheNextReply()
        {
            Connect();
            // Null after 200 ms, yet the command was still sent, as the next line checks.
            Assert.Null(comm.SyncExecute(Encoding.ASCII.GetBytes("STATUS"), NoReplyTimeout));
            Assert.Equal("STATUS", RecorderReceives());
            // The echo runs on a task, because SyncExecute blocks the test thread until the reply.
            Task.Run(() => RecorderSends(RecorderReceives()));
            Assert.Equal("HELLO", Encoding.ASCII.GetString(comm.SyncExecute(Encoding.ASCII.GetBytes("HELLO"), ReplyTimeout)));
        }

        [Fact]
        public void Close_EndsConnectionAndPendingCommand()
        {
            Connect();
            Execute("STATUS", ReplyTimeout);
            RecorderReceives();
            // A pending command is reported as ReceiveFailed once the connection closes.
            comm.Close(0);
            Assert.False(comm.Connected);
            Assert.Equal(CommunicationResult.ReceiveFailed, Next().Result);
        }

        [Fact]
        public void Cancel_ReportsCanceledAndRefusesCommandsUntilClearCancel()
        {
            Connect();
            Execute("STATUS", ReplyTimeout);
            RecorderReceives();
            // Cancel turns the pending command into Canceled, and Execute throws CanceledException
            // until ClearCancel.
            comm.Cancel();
            Assert.Equal(CommunicationResult.Canceled, Next().Result);
            Assert.Throws<CanceledException>(() => Execute("STATUS", ReplyTimeout));
            comm.ClearCancel();
            Execute("AGAIN", ReplyTimeout);
            Assert.Equal("AGAIN", RecorderReceives());
            RecorderSends("OK");
            Assert.Equal("OK", Text(Next()));
        }

        [Fact]
        public void Flush_DropsDataQueuedBeforeIt()
        {
            Connect();
            RecorderSends("OLD");
            comm.Flush(1000);
            // OLD was queued before Flush, so a receive timeout here shows it was dropped.
            comm.PseudoExecute(new byte[0], Collect, null, NoReplyTimeout);
            Assert.Equal(CommunicationResult.ReceiveTimeout, Next().Result);
        }

        [Fact]
        public void IsCommandSupported_ComparesProtocolVersionWithMinimum()
        {
            // With minimums from InitMinProto: 3 >= 3 makes AdcClockSource supported, 3 < 4 rules
            // out InSliceTiltSensorADCPre, and Arm has no entry, reads as 255 and is supported
            // only at version 255.
            comm.ProtocolVersion = 3;
            Assert.True(comm.IsCommandSupported(ProtocolLimited.Commands.AdcClockSource));
            Assert.False(comm.IsCommandSupported(ProtocolLimited.Commands.InSliceTiltSensorADCPre));
            Assert.Equal(255, comm.GetMinProto(ProtocolLimited.Commands.Arm));
            Assert.False(comm.IsCommandSupported(ProtocolLimited.Commands.Arm));
            comm.ProtocolVersion = 255;
            Assert.True(comm.IsCommandSupported(ProtocolLimited.Commands.Arm));
        }

        [Fact]
        public void CompareTo_IgnoresCase()
        {
            Connect("localhost");
            // The same port with the host in other case compares equal.
            Assert.Equal(0, comm.CompareTo(Address("LOCALHOST")));
            Assert.NotEqual(0, comm.CompareTo(Address("otherhost")));
        }

        [Fact]
        public void StackSerialNumber_JoinsBaseAndDeviceSerials()
        {
            // Index 0 gives the base serial and index 1 joins it to the device serial with "::";
            // an info made without arguments gives "N/A".
            ICommunication_DASInfo info = new ICommunication_DASInfo(new[] { "1000", "E1" }, new[] { "1.0", "1.1" });
            Assert.Equal("1000", info.StackSerialNumber(0));
            Assert.Equal("1000::E1", info.StackSerialNumber(1));
            Assert.Equal("N/A", new ICommunication_DASInfo().StackSerialNumber(0));
        }
    }
}
