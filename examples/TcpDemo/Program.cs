/*
 * Drives a loopback round trip and reports the result through the exit code: 0 only when the
 * connection comes up within 5000 ms and then both the server's Receiveed handler and the client's
 * SendOver handler set their events within another 5000 ms, otherwise 1. Three ManualResetEvent
 * objects carry the signals from the network callbacks back to Main, which waits in two stages:
 * first for the connect, then for receive and send-complete together.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using Ax.Net;

namespace TcpDemo
{
    // Starts the accepting side on 127.0.0.1, connects a client, sends one message and closes.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // A non-numeric first argument makes int.Parse throw before anything starts.
            int port = args.Length > 0 ? int.Parse(args[0]) : 9500;
            var received = new ManualResetEvent(false);
            var sent = new ManualResetEvent(false);
            var connected = new ManualResetEvent(false);

            var server = new TcpWorkServer();
            server.Receiveed += (work, data) =>
            {
                Console.WriteLine("server received mark {0}: {1}", data.Mark, Encoding.UTF8.GetString(data.Data));
                received.Set();
            };
            if (!server.Listen("127.0.0.1", port))
            {
                Console.WriteLine("cannot listen on port " + port);
                return 1;
            }

            var client = new TcpWorkClient();
            client.ConnectChanged += (work, state) => { if (state == SocketState.Connect) connected.Set(); };
            client.SendOver += (work, id) => { Console.WriteLine("client got SendOver for " + id); sent.Set(); };
            TcpWork link = client.Connect(new[] { new IPEndPoint(IPAddress.Loopback, port) });
            if (!connected.WaitOne(5000))
            {
                Console.WriteLine("no connection");
                return 1;
            }

            link.SendPacket("hello-1", 1, Encoding.UTF8.GetBytes("hello from the client"));
            // WaitAll needs both events, so a packet that arrives without a SendOver on the client
            // still ends as a timeout.
            bool ok = WaitHandle.WaitAll(new WaitHandle[] { received, sent }, 5000);
            link.Close(false);
            server.Dispose();
            Console.WriteLine(ok ? "done" : "timed out");
            return ok ? 0 : 1;
        }
    }
}
