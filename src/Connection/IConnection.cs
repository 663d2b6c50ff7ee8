using System;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// The transport that Communication drives: connect, disconnect, send and receive, each as a
    /// Begin/End pair of the asynchronous pattern.
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// The connect string given to Create.
        /// </summary>
        string ConnectString { get; }

        /// <summary>
        /// True while the link to the recorder is up.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Raised when the recorder closes the link.
        /// </summary>
        event EventHandler OnDisconnected;

        /// <summary>
        /// Keeps the connect string and makes the transport ready for BeginConnect. A malformed
        /// connect string throws.
        /// </summary>
        void Create(string connectString);

        /// <summary>
        /// Starts connecting to the recorder named by the connect string.
        /// </summary>
        IAsyncResult BeginConnect(AsyncCallback callback, object state);

        /// <summary>
        /// Ends the connect; throws when it failed.
        /// </summary>
        void EndConnect(IAsyncResult asyncResult);

        /// <summary>
        /// Starts closing the link.
        /// </summary>
        IAsyncResult BeginDisconnect(bool reuseSocket, AsyncCallback callback, object state);

        /// <summary>
        /// Ends the disconnect; throws when it failed.
        /// </summary>
        void EndDisconnect(IAsyncResult asyncResult);

        /// <summary>
        /// Starts sending size bytes of buffer from offset.
        /// </summary>
        IAsyncResult BeginSend(byte[] buffer, int offset, int size, AsyncCallback callback, object state);

        /// <summary>
        /// Ends the send and returns the number of bytes sent.
        /// </summary>
        int EndSend(IAsyncResult asyncResult);

        /// <summary>
        /// Starts receiving up to size bytes into buffer at offset.
        /// </summary>
        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state);

        /// <summary>
        /// Ends the receive and returns the number of bytes received, 0 when the link was closed.
        /// </summary>
        int EndReceive(IAsyncResult asyncResult);

        /// <summary>
        /// Closes the link, waiting up to timeout ms to send what is still queued.
        /// </summary>
        void Close(int timeout);
    }
}
