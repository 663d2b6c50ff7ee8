/*
 * Connects to the host:port in the first argument, sends each later argument as an ASCII command
 * and prints its reply, then disconnects and closes. Connect and Disconnect report through one
 * callback, which stores the result and sets a shared ManualResetEvent that Main blocks on, so
 * each step finishes before the next. Commands go through SyncExecute, whose null return is
 * printed as "no reply".
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib
{
    /// <summary>
    /// Connects to a recorder, sends each command and prints its reply, then disconnects.
    /// </summary>
    public static class Example
    {
        /// <summary>
        /// Arguments: the connect string (host:port), then the commands to send as ASCII.
        /// </summary>
        static void Main(string[] args)
        {
            // Sends Trace output, including what APILogger writes, to the console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            TCPCommunication comm = new TCPCommunication();
            ManualResetEvent done = new ManualResetEvent(false);
            CommunicationResult result = CommunicationResult.ConnectTimeout;
            CommunicationCallback finished = report =>
            {
                result = report.Result;
                done.Set();
                return false;
            };

            // args[0] must be host:port; a string with no colon throws here.
            comm.Connect(args[0], finished, null, 5000);
            done.WaitOne();
            Console.WriteLine("Connect: " + result);
            if (result != CommunicationResult.ConnectOK)
            {
                // Returns without Close when the connect fails.
                return;
            }

            for (int i = 1; i < args.Length; i++)
            {
                byte[] reply = comm.SyncExecute(Encoding.ASCII.GetBytes(args[i]), 5000);
                Console.WriteLine(args[i] + " -> " + (reply == null ? "no reply" : Encoding.ASCII.GetString(reply)));
            }

            // The event is still set from the connect; without the reset WaitOne would return at
            // once and print the old ConnectOK.
            done.Reset();
            comm.Disconnect(false, finished, null, 5000);
            done.WaitOne();
            Console.WriteLine("Disconnect: " + result);
            comm.Close(1000);
        }
    }
}
