// A plain stand-in for the data recorder, a hardware device that this machine lacks: it listens on
// loopback and sends every chunk it receives straight back, so the library can be run here.
using System;
using System.Net;
using System.Net.Sockets;

namespace RALMEDEX.DASLib
{
    /// <summary>
    /// Stand-in for the data recorder: echoes each chunk it receives.
    /// </summary>
    public static class Recorder
    {
        /// <summary>
        /// Listens on 127.0.0.1 at the port given as the argument, accepts connections one after
        /// another and echoes what comes in, until stopped.
        /// </summary>
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Recorder stand-in listening on " + listener.LocalEndpoint);
            byte[] buf = new byte[65536];
            while (true)
            {
                using (Socket client = listener.AcceptSocket())
                {
                    try
                    {
                        int n;
                        while ((n = client.Receive(buf)) > 0)
                        {
                            client.Send(buf, n, SocketFlags.None);
                            Console.WriteLine("echoed " + n + " bytes");
                        }
                    }
                    catch (SocketException ex)
                    {
                        Console.WriteLine("connection lost: " + ex.SocketErrorCode);
                    }
                }
            }
        }
    }
}
