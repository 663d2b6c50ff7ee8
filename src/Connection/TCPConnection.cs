using System;
using System.Net;
using System.Net.Sockets;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// The TCP transport to the recorder. The connect string is host:port, e.g. 127.0.0.1:8300.
    /// </summary>
    public class TCPConnection : IConnection
    {
        private Socket socket;
        private EndPoint endPoint;

        /// <summary>
        /// Raised when a receive ends with 0 bytes, i.e. the recorder closed the link.
        /// </summary>
        public event EventHandler OnDisconnected;

        /// <summary>
        /// The connect string given to Create.
        /// </summary>
        public string ConnectString { get; private set; }

        /// <summary>
        /// True while the socket is connected.
        /// </summary>
        public bool Connected
        {
            get { return socket != null && socket.Connected; }
        }

        /// <summary>
        /// Parses host:port and makes a new socket with keep-alive on, so a link can be made again
        /// after a disconnect. A malformed connect string throws.
        /// </summary>
        public void Create(string connectString)
        {
            int colon = connectString.LastIndexOf(':');
            endPoint = new DnsEndPoint(connectString.Substring(0, colon), int.Parse(connectString.Substring(colon + 1)));
            ConnectString = connectString;
            socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        }

        /// <summary>
        /// Starts connecting to the endpoint that Create parsed.
        /// </summary>
        public IAsyncResult BeginConnect(AsyncCallback callback, object state)
        {
            return socket.BeginConnect(endPoint, callback, state);
        }

        /// <summary>
        /// Ends the connect; throws when it failed.
        /// </summary>
        public void EndConnect(IAsyncResult asyncResult)
        {
            socket.EndConnect(asyncResult);
        }

        /// <summary>
        /// Starts closing the link.
        /// </summary>
        public IAsyncResult BeginDisconnect(bool reuseSocket, AsyncCallback callback, object state)
        {
            return socket.BeginDisconnect(reuseSocket, callback, state);
        }

        /// <summary>
        /// Ends the disconnect; throws when it failed.
        /// </summary>
        public void EndDisconnect(IAsyncResult asyncResult)
        {
            socket.EndDisconnect(asyncResult);
        }

        /// <summary>
        /// Starts sending size bytes of buffer from offset.
        /// </summary>
        public IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return socket.BeginSend(buffer, offset, size, SocketFlags.None, callback, state);
        }

        /// <summary>
        /// Ends the send and returns the number of bytes sent.
        /// </summary>
        public int EndSend(IAsyncResult asyncResult)
        {
            return socket.EndSend(asyncResult);
        }

        /// <summary>
        /// Starts receiving up to size bytes into buffer at offset.
        /// </summary>
        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            return socket.BeginReceive(buffer, offset, size, SocketFlags.None, callback, state);
        }

        /// <summary>
        /// Ends the receive and returns the byte count; raises OnDisconnected when it is 0.
        /// </summary>
        public int EndReceive(IAsyncResult asyncResult)
        {
            int n = socket.EndReceive(asyncResult);
            if (n == 0 && OnDisconnected != null)
            {
                OnDisconnected(this, EventArgs.Empty);
            }
            return n;
        }

        /// <summary>
        /// Closes the socket, waiting up to timeout ms to send what is still queued.
        /// </summary>
        public void Close(int timeout)
        {
            if (socket != null)
            {
                socket.Close(timeout);
            }
        }
    }
}
