using System;
using System.Diagnostics;

namespace RALMEDEX.Utilities.Logging
{
    /// <summary>
    /// The API log. It writes through System.Diagnostics.Trace, so the calling program picks where
    /// it goes with a trace listener.
    /// </summary>
    public static class APILogger
    {
        /// <summary>
        /// Logs a line of text.
        /// </summary>
        public static void LogString(string text)
        {
            Trace.WriteLine(text);
        }

        /// <summary>
        /// Logs an exception with its stack trace.
        /// </summary>
        public static void LogException(Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }

        /// <summary>
        /// Logs the items on one line.
        /// </summary>
        public static void Log(object[] items)
        {
            Trace.WriteLine(string.Join(" ", items));
        }
    }
}
