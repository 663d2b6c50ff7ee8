namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// Thrown when a command is given while the recorder is not connected.
    /// </summary>
    public class NotConnectedException : System.ApplicationException
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public NotConnectedException(string message) : base(message) { }
    }
}
