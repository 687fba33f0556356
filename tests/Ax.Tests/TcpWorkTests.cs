/*
 * These tests cover TcpWorkServer and TcpWorkClient, a packet layer over sockets that carries id
 * strings, marks, broadcast types, close messages and reconnection. xUnit builds a new instance
 * per test, so each test gets its own server on a fresh port, started in the constructor and
 * disposed with every client in Dispose. The Connect helper waits until both sides report Connect.
 * RawConnect uses a plain SocketClient to send hand-built frames and read the server's replies
 * byte by byte.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Ax.Net;
using Xunit;
using static Ax.Tests.SocketTests;

namespace Ax.Tests
{
    public class TcpWorkTests : IDisposable
    {
        /// <summary>
        /// Set up per test instance, before the constructor body subscribes and listens.
        /// </summary>
        readonly int port = FreePort();
        readonly TcpWorkServer server = new TcpWorkServer();
        readonly BlockingCollection<TcpWork> serverWorks = new BlockingCollection<TcpWork>();
        readonly BlockingCollection<ReceiveData> serverReceived = new BlockingCollection<ReceiveData>();
        readonly BlockingCollection<SocketState> serverStates = new BlockingCollection<SocketState>();
        readonly List<TcpWorkClient> clients = new List<TcpWorkClient>();

        public TcpWorkTests()
        {
            // Server-side works are queued only for Connect, so Take(serverWorks) pairs each
            // connect with its server end.
            server.ConnectChanged += (w, s) => { serverStates.Add(s); if (s == SocketState.Connect) serverWorks.Add((TcpWork)w); };
            server.Receiveed += (w, d) => serverReceived.Add(d);
            Assert.True(server.Listen("127.0.0.1", port));
        }

        public void Dispose()
        {
            // Clients are disposed before the server.
            foreach (TcpWorkClient net in clients) net.Dispose();
            server.Dispose();
        }

        (TcpWorkClient net, TcpWork work, BlockingCollection<ReceiveData> received, TcpWork serverSide) Connect(byte broadcastType = 0xFF)
        {
            var net = new TcpWorkClient();
            clients.Add(net);
            var states = new BlockingCollection<SocketState>();
            var received = new BlockingCollection<ReceiveData>();
            net.ConnectChanged += (w, s) => states.Add(s);
            // The broadcast type is sent with the connect, and 0xFF is the default.
            TcpWork work = net.Connect(new[] { new IPEndPoint(IPAddress.Loopback, port) }, broadcastType);
            work.WorkReceive += d => received.Add(d);
            Assert.Equal(SocketState.Connect, Take(states));
            Assert.Equal(SocketState.Connect, Take(serverStates));
            // Connects are made one after another and each waits here, so the server work taken is
            // the one for this client.
            return (net, work, received, Take(serverWorks));
        }

        /// <summary>
        /// Random is seeded with the length, so each length always gives the same bytes.
        /// </summary>
        static byte[] Payload(int length)
        {
            var data = new byte[length];
            new Random(length).NextBytes(data);
            return data;
        }

        [Fact]
        public void BothSidesConnect()
        {
            // The type given at connect, 0x03, is visible on the server-side work.
            var c = Connect(0x03);
            Assert.Equal(SocketState.Connect, c.work.State);
            Assert.Equal(SocketState.Connect, c.serverSide.State);
            Assert.Equal(0x03, c.serverSide.BroadcastType);
            Assert.Equal(1, server.ConnectCount);
        }

        [Fact]
        public void SendMultiChunkPacketBothWays()
        {
            var c = Connect();
            var events = new BlockingCollection<string>();
            c.net.SendBegin += (w, id) => events.Add("begin " + id);
            c.net.SendOver += (w, id) => events.Add("over " + id);
            byte[] data = Payload(20000);

            // The id "up" and mark 7 travel with the data. The server gets the full 20000 bytes,
            // and the client reports begin and then over for that id.
            Assert.True(c.work.SendPacket("up", 7, data));
            ReceiveData got = Take(serverReceived);
            Assert.Equal(7, got.Mark);
            Assert.Equal(data, got.Data);
            Assert.Equal("begin up", Take(events));
            Assert.Equal("over up", Take(events));

            var serverEvents = new BlockingCollection<string>();
            var clientReceived = new BlockingCollection<ReceiveData>();
            server.SendOver += (w, id) => serverEvents.Add(id);
            c.net.Receiveed += (w, d) => clientReceived.Add(d);
            byte[] back = Payload(20001);
            // The reply of 20001 bytes arrives with mark 9. Assert.Same below shows that the
            // work's WorkReceive and the client's Receiveed get the same ReceiveData instance.
            Assert.True(c.serverSide.SendPacket("down", 9, back));
            got = Take(c.received);
            Assert.Equal(9, got.Mark);
            Assert.Equal(back, got.Data);
            Assert.Same(got, Take(clientReceived));
            Assert.Equal("down", Take(serverEvents));
        }

        [Fact]
        public void BroadcastReachesMatchingTypesAndTypeChange()
        {
            // The types are a=0x05, b=0x02 and all=0xFF.
            var a = Connect(0x05);
            var b = Connect(0x02);
            var all = Connect(0xFF);
            var changed = new BlockingCollection<byte>();
            server.BroadcastTypeChanged += (w, t) => changed.Add(t);

            // Type 0x04 reaches a (0x05 & 0x04 is not 0) and all. It does not reach b (0x02 & 0x04
            // = 0), which is checked by waiting 500 ms.
            server.BroadcastPacket(3, new byte[] { 42 }, 0x04);
            Assert.Equal(new byte[] { 42 }, Take(a.received).Data);
            Assert.Equal(3, Take(all.received).Mark);
            Assert.False(b.received.TryTake(out _, 500));

            // The client's new type reaches the server, which raises BroadcastTypeChanged with
            // 0x08.
            b.work.SetBroadcastType(0x08);
            Assert.Equal(0x08, Take(changed));
            // Now 0x08 reaches b and all, but not a (0x05 & 0x08 = 0).
            server.BroadcastPacket(4, new byte[] { 43 }, 0x08);
            Assert.Equal(new byte[] { 43 }, Take(b.received).Data);
            Assert.Equal(new byte[] { 43 }, Take(all.received).Data);
            Assert.False(a.received.TryTake(out _, 500));
        }

        [Fact]
        public void ServerCloseSendsCloseMessage()
        {
            var c = Connect();
            var messages = new BlockingCollection<byte>();
            var states = new BlockingCollection<SocketState>();
            c.work.CloseMessage += t => messages.Add(t);
            c.work.WorkConnectChanged += s => states.Add(s);
            // The server closes with message 77. The client receives it through CloseMessage
            // before its state turns to Failure.
            c.serverSide.Close(false, 77);
            Assert.Equal(77, Take(messages));
            Assert.Equal(SocketState.Failure, Take(states));
            Assert.NotEqual(SocketState.Connect, Take(serverStates));
            // After the close, sending from the client returns false.
            Assert.False(c.work.SendPacket("x", 1, new byte[1]));
        }

        [Fact]
        public void ClientCloseEndsLinkOnBothSides()
        {
            var c = Connect();
            var states = new BlockingCollection<SocketState>();
            c.work.WorkConnectChanged += s => states.Add(s);
            // A client close is reported on the server as Dispose, and the connection count drops
            // to 0.
            c.work.Close(false);
            Assert.Equal(SocketState.Dispose, Take(serverStates));
            Assert.NotEqual(SocketState.Connect, c.work.State);
            Assert.Equal(0, server.ConnectCount);
        }

        [Fact]
        public void ClientReconnectsByHeartbeat()
        {
            var c = Connect();
            var reconnected = new BlockingCollection<WorkBase>();
            c.net.Reconnected += w => reconnected.Add(w);
            // Disposing the server end drops the link. The client must reconnect on its own within
            // 45 seconds, reusing the same TcpWork object.
            c.serverSide.Dispose();
            Assert.Same(c.work, Take(reconnected, 45));
            // Consumes the new server-side work created by the reconnect.
            Take(serverWorks);
            Assert.True(c.work.SendPacket("after", 1, new byte[] { 5 }));
            Assert.Equal(new byte[] { 5 }, Take(serverReceived).Data);
        }

        (SocketWork raw, BlockingCollection<byte> bytes, BlockingCollection<SocketState> states) RawConnect()
        {
            // A plain SocketClient sends the bytes unframed, so the server sees them as raw
            // protocol input.
            var net = new SocketClient();
            var states = new BlockingCollection<SocketState>();
            var bytes = new BlockingCollection<byte>();
            net.ConnectChanged += (w, s) => states.Add(s);
            SocketWork raw = net.Connect("127.0.0.1", port);
            // Each received byte is queued on its own, so Read can take exact counts however the
            // receives are split.
            raw.WorkReceive += d => { foreach (byte x in d.Data) bytes.Add(x); };
            Assert.Equal(SocketState.Connect, Take(states));
            return (raw, bytes, states);
        }

        /// <summary>
        /// Blocks for count bytes, each read using Take's timeout.
        /// </summary>
        static byte[] Read(BlockingCollection<byte> bytes, int count)
        {
            return Enumerable.Range(0, count).Select(_ => Take(bytes)).ToArray();
        }

        [Fact]
        public void BadCrcIsAnsweredWithResendRequest()
        {
            var r = RawConnect();
            // Only the first three bytes of the four-byte reply are checked. They must repeat
            // those sent.
            r.raw.SendPacket(new byte[] { 0x40, 0x2A, 0x01, 0xFF });
            byte[] answer = Read(r.bytes, 4);
            Assert.Equal(new byte[] { 0x40, 0x2A, 0x01 }, answer.Take(3));
            // Consumes the server's Connect entry for this raw link.
            Take(serverWorks);

            // 包头: 编号5, 标志1, 1段, 错误的CRC; 分段: 3字节
            r.raw.SendPacket(new byte[] { 0x40, 0x2A, 0xFB, 5, 1, 1, 0, 0, 0x40, 0x2A, 0xFC, 5, 0, 0, 3, 10, 20, 30 });
            // The reply keeps the two leading bytes, changes the third and carries packet number 5
            // in the fourth.
            byte[] resend = Read(r.bytes, 4);
            Assert.Equal(new byte[] { 0x40, 0x2A }, resend.Take(2));
            Assert.NotEqual(0x01, resend[2]);
            Assert.Equal(5, resend[3]);
            // No packet reaches the server's Receiveed within 300 ms.
            Assert.False(serverReceived.TryTake(out _, 300));
        }

        [Fact]
        public void BadHeaderClosesLink()
        {
            var r = RawConnect();
            // Four bytes that do not start with 0x40 0x2A end the link, and the client sees
            // Abnormal.
            r.raw.SendPacket(new byte[] { 1, 2, 3, 4 });
            Assert.Equal(SocketState.Abnormal, Take(r.states));
        }
    }
}
