/*
 * These tests cover Ax.Net.SocketServer and SocketClient over loopback. Events arrive on other
 * threads, so each handler pushes into a BlockingCollection and the test reads with Take, which
 * waits with a timeout. FreePort and Take are reused by TcpWorkTests through using static.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ax.Net;
using Xunit;

namespace Ax.Tests
{
    public class SocketTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick a free port. The listener is stopped at once, so only
        /// the number is returned.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static T Take<T>(BlockingCollection<T> queue, int seconds = 10)
        {
            // Waits seconds*1000 ms, with a default of 10 seconds. On timeout, the assertion fails
            // with the name of the awaited type.
            Assert.True(queue.TryTake(out T item, seconds * 1000), "timed out waiting for " + typeof(T).Name);
            return item;
        }

        [Fact]
        public void ServerAndClientExchangePacketsBothWays()
        {
            int port = FreePort();
            var server = new SocketServer();
            var serverStates = new BlockingCollection<SocketState>();
            var serverData = new BlockingCollection<byte[]>();
            var serverWorks = new BlockingCollection<WorkBase>();
            server.ConnectChanged += (w, s) => { serverStates.Add(s); if (s == SocketState.Connect) serverWorks.Add(w); };
            server.Receiveed += (w, d) => serverData.Add(d.Data);
            // Listen reports success as a bool.
            Assert.True(server.Listen("127.0.0.1", port));

            var client = new SocketClient();
            var clientStates = new BlockingCollection<SocketState>();
            var clientData = new BlockingCollection<byte[]>();
            client.ConnectChanged += (w, s) => clientStates.Add(s);
            // Connect returns the SocketWork straight away. The connected state is awaited below
            // through ConnectChanged.
            SocketWork work = client.Connect("127.0.0.1", port);
            var workData = new BlockingCollection<byte[]>();
            work.WorkReceive += d => workData.Add(d.Data);

            Assert.Equal(SocketState.Connect, Take(clientStates));
            Assert.Equal(SocketState.Connect, Take(serverStates));
            var serverWork = (SocketWork)Take(serverWorks);
            // Both sides report Connect, and the server then counts one link.
            Assert.Equal(1, server.ConnectCount);

            work.SendPacket(new byte[] { 1, 2, 3 });
            // A small packet arrives on the server as the same three bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, Take(serverData));

            serverWork.SendPacket(new byte[] { 9, 8 });
            Assert.Equal(new byte[] { 9, 8 }, Take(workData));

            // A client-side Close(false) is seen by the server as Abnormal.
            work.Close(false);
            Assert.Equal(SocketState.Abnormal, Take(serverStates));
            server.Dispose();
        }

        [Fact]
        public void ConnectToBadAddressGivesNull()
        {
            // An address that is not a valid IPv4 gives a null work instead of a connect attempt.
            Assert.Null(new SocketClient().Connect("999.1.1.1", 80));
        }

        [Fact]
        public void ConnectToClosedPortReportsFailure()
        {
            var client = new SocketClient();
            var states = new BlockingCollection<SocketState>();
            client.ConnectChanged += (w, s) => states.Add(s);
            // FreePort's number has no listener, so the attempt ends with Failure.
            client.Connect(new IPEndPoint(IPAddress.Loopback, FreePort()));
            Assert.Equal(SocketState.Failure, Take(states));
            // 空的服务器列表同样报告失败
            client.Connect(new IPEndPoint[0]);
            Assert.Equal(SocketState.Failure, Take(states));
        }

        [Fact]
        public void MaxConnectCountHasFloorOfHundred()
        {
            // Values below 100 are raised to 100.
            var server = new SocketServer();
            server.MaxConnectCount = 5;
            Assert.Equal(100, server.MaxConnectCount);
        }
    }
}
