/*
 * Holds one TCP connection's state and send path on top of WorkBase, both for server-accepted and
 * for client-created connections. Commands are 4-byte frames pushed into SendCache. WriteSendCache
 * takes one frame at a time and passes it to OnSendData, and OnSendCallback re-runs it with force
 * set. Data jobs go through ManageSendData and the owner's ProcessSendQueue on the thread pool;
 * SwapSendState's previous value decides who starts that loop. Close sends SetDtuCommand before
 * shutting down, and Dispose empties every queue and table.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ax.Net
{
    public partial class TcpWork : WorkBase
    {
        /// <summary>
        /// Guards receiveCache for OnReceiveCallBack and Dispose.
        /// </summary>
        private object receiveBufLock = new object();
        /// <summary>
        /// Makes reading and setting SendState one atomic step inside SwapSendState.
        /// </summary>
        private object sendStateLock = new object();
        /// <summary>
        /// Serializes WriteSendCache's check and update of IsSending.
        /// </summary>
        private object checkLock = new object();
        /// <summary>
        /// Single-bit values of BroadcastType, rebuilt by CreateBroadcastType.
        /// </summary>
        internal List<Byte> broadcastBits;

        /// <summary>
        /// Last broadcast type the peer sent with GetBroadcastType.
        /// </summary>
        internal Byte remoteBroadcastType;
        /// <summary>
        /// Received bytes that do not yet form a complete frame, always starting at a frame
        /// boundary.
        /// </summary>
        private List<Byte> receiveCache;
        /// <summary>
        /// Partial incoming transfers keyed by transfer flag byte.
        /// </summary>
        private Dictionary<byte, CacheEntry> receiveBufDict;
        /// <summary>
        /// SendData jobs waiting to be processed; index 0 is the next one.
        /// </summary>
        private List<SendData> Datacache;
        //发送box
        internal Dictionary<Byte, SendPacket> sendPacketMap;
        /// <summary>
        /// Raw frames waiting to be written to the socket, one at a time.
        /// </summary>
        private Queue<Byte[]> SendCache;
        /// <summary>
        /// Packets held back while the send state is busy.
        /// </summary>
        internal Queue<SendPacket> pendingPackets;
        private Byte broadcastType;


        private TcpWork()
        {
        }

        /// <summary>
        /// Shared setup for both constructors. Owner must be set first because receiveBuf is sized
        /// from Owner.BufferSize. The broadcast type defaults to 0xff, all eight bits set.
        /// </summary>
        internal TcpWork(NetBase net)
        {
            Owner = net;
            ApplyBroadcastType(0xff);
            SetRemoteEndPoint(String.Empty);
            InvalidAddr = new Dictionary<int, int>();
            broadcastBits = new List<Byte>();
            SendCache = new Queue<byte[]>();
            Datacache = new List<SendData>();
            sendPacketMap = new Dictionary<byte, SendPacket>();
            receiveBufDict = new Dictionary<Byte, CacheEntry>();
            pendingPackets = new Queue<SendPacket>();
            receiveBuf = new byte[Owner.BufferSize];
            receiveCache = new List<byte>();
        }

        /// <summary>
        ///     用于接受端,receiveSocket连接请求
        /// </summary>
        /// <param name="netBase"></param>
        /// <param name="socket"></param>
        internal TcpWork(NetBase netBase, Socket socket)
            : this(netBase)
        {
            // A server-accepted socket starts in Connect state, but IsStopping stays false until
            // the client's handshake arrives.
            ClientSocket = socket;
            ClientSocket.ReceiveBufferSize = Owner.BufferSize;
            SetState(SocketState.Connect);
        }

        /// <summary>
        ///     发送端
        /// </summary>
        /// <param name="netBase"></param>
        /// <param name="serverEndpoint"></param>
        /// <param name="broadcastType"></param>
        internal TcpWork(NetBase netBase, IPEndPoint[] serverEndpoint,
            Byte broadcastType)
            : this(netBase)
        {
            // ServerList holds the candidate server endpoints that ExAbnormal picks from with
            // SelectServer.
            ServerList = serverEndpoint;
            ApplyBroadcastType(broadcastType);
        }

        /// <summary>
        ///     获取此服务端的广播类型
        /// </summary>
        public byte BroadcastType
        {
            get { return broadcastType; }
        }

        internal void ApplyBroadcastType(Byte broadcastType)
        {
            this.broadcastType = broadcastType;
        }

        public bool SlowWarning { get; private set; }

        /// <summary>
        ///     发送数据包队列
        /// </summary>
        public int SendPacketCount
        {
            get { return sendPacketMap.Count; }
        }

        /// <summary>
        ///     发送数据组队列
        /// </summary>
        public int SendDataCount
        {
            get { return SendCache.Count; }
        }

        /// <summary>
        ///     接收消息队列
        /// </summary>
        public int ReceiveQueue
        {
            get { return receiveBufDict == null ? 0 : receiveBufDict.Count; }
        }

        protected override void OnConnectCallback()
        {
            // A client starts the handshake by sending its broadcast type; data sends are refused
            // until the server's echo sets IsStopping.
            SendCommand(MessageType.SetBroadcastType, BroadcastType);
        }
        
        protected override void OnSendCallback(object obj)
        {
            // Passing true as force lets WriteSendCache skip the busy check and write the next
            // queued frame.
            if ((bool)obj) ThreadPool.QueueUserWorkItem(WriteSendCache, true);
        }

        protected override void ExAbnormal()
        {
            // With no endpoint left, the connection is marked Failure; otherwise a new socket
            // connects asynchronously and OnReconnectResult handles the outcome.
            IPEndPoint endPoint = SelectServer(-1);
            if (endPoint == null)
            {
                SetState(SocketState.Failure);
                Owner.RaiseConnectChanged(this, SocketState.Failure);
            }
            else
            {
                CreateSocket();
                SetState(SocketState.Connecting);
                Owner.RaiseConnectChanged(this, State);
                SetRemoteEndPoint(endPoint.ToString());
                ClientSocket.BeginConnect(endPoint, OnReconnectResult, null);
            }
        }

        /// <summary>
        ///     关闭前通知另一端
        /// </summary>
        public override void Close(bool reuseSocket, byte tag = 0)
        {
            // IsClosedByUser is set first so PacketHandle and SendPacket refuse new work, then
            // queued frames are discarded.
            IsClosedByUser = true;
            OnSendCache(null, true);
            if (Owner.IsServer)
            {
                SendCommand(MessageType.SetDtuCommand, tag);
                // The server sends the close tag and waits 500 ms before closing with code 2.
                Thread.Sleep(500);
                SocketColseHandle(2);
            }
            else
            {
                AbnormalDisabled = !reuseSocket;
                // The client repeats the close command every 300 ms and blocks the calling thread
                // until State leaves Connect.
                while (State == SocketState.Connect)
                {
                    SendCommand(MessageType.SetDtuCommand, tag);
                    Thread.Sleep(300);
                }
                if (AbnormalDisabled)
                    Owner.RegisterWork(this, false);
            }
        }

        public override void Dispose()
        {
            IsStopping = false;
            SlowWarning = false;
            // Without a socket, nothing is cleared or disposed beyond the two flags.
            if (ClientSocket == null) return;
            // Errors from Shutdown and Disconnect are ignored so that Close and the cleanup below
            // still run.
            try
            {
                ClientSocket.Shutdown(SocketShutdown.Both);
                ClientSocket.Disconnect(false);
            }
            catch
            {
            }
            ClientSocket.Close();
            ClientSocket = null;
            // Clears, in turn, the priority queue, the job list, the packet map, the frame queue,
            // the partial transfers, and finally the byte cache under its own lock.
            ManagePriorityPacket(null, true);
            ManageSendData(null, 0);
            ManagePacket(0, 3);
            OnSendCache(null, true);
            ManageReceiveEntry(0x0, null, 3);
            lock (receiveBufLock)
            {
                receiveCache.Clear();
            }
            IsSending = false;
            if (!Owner.IsServer || Tag == null) return;
            Tag.Dispose();
        }

        /// <summary>
        ///     发送广播类型给另端
        /// </summary>
        /// <param name="broadcastType"></param>
        public void SetBroadcastType(Byte broadcastType)
        {
            // Sent as GetBroadcastType, which the peer stores as its remoteBroadcastType; this
            // side's BroadcastType is not changed.
            SendCommand(MessageType.GetBroadcastType, broadcastType);
        }

        internal void SendCommand(MessageType command, byte data)
        {
            SendPacketCore(BuildCommand(command, data));
        }

        /// <summary>
        /// For example, a heartbeat built with data 0 is 0x40, 0x2A, the command byte, 0x00.
        /// </summary>
        private byte[] BuildCommand(MessageType command, byte data)
        {
            var frame = new byte[4];
            frame[0] = 0x40;
            frame[1] = 0x2A;
            frame[2] = (byte)command;
            frame[3] = data;
            return frame;
        }

        /// <summary>
        ///     发送数据
        ///     可设置优先级,高优先级的数据优先抢占缓存
        /// </summary>
        /// <param name="id"></param>
        /// <param name="mark"></param>
        /// <param name="data"></param>
        ///  <param name="broadcastType">服务器广播类型{1，2，4，8，16，32。。。}可叠加</param>
        /// <returns>是否发送</returns>
        public bool SendPacket(string id, Byte mark, Byte[] data, byte broadcastType = 0)
        {
            // Sends are refused until the handshake has set IsStopping.
            if (!IsStopping) return false;
            var sendData = new SendData(id, mark, data, broadcastType);
            return SendPacket(sendData, false);
        }

        /// <summary>
        ///     发送数据
        /// </summary>
        /// <param name="sendData"></param>
        /// <param name="isPriority"></param>
        /// <returns></returns>
        public bool SendPacket(SendData sendData, bool isPriority)
        {
            if (State != SocketState.Connect) return false;
            if (!IsStopping) return false;
            if (IsClosedByUser) return false;
            sendData.SetRemoteEndPoint(RemoteEndPoint);
            // Priority jobs go to the front of the job list.
            var data = ManageSendData(sendData, isPriority ? 2 : 1);
            // ProcessSendQueue is started only when the job list was idle. The method returns true
            // even when the job is only queued.
            if (data != null)
                ThreadPool.QueueUserWorkItem(new WaitCallback(Owner.ProcessSendQueue), this);
            return true;
        }

        /// <summary>
        ///     清空发送缓存
        /// </summary>
        public void ClsSendPacket()
        {
            ManageSendData(null, 0);
            ManagePriorityPacket(null, true);
        }

        #region 发送

        /// <summary>
        ///     添加任务队列
        /// </summary>
        internal void TransmitPacket(SendPacket packet)
        {
            // CreatedAt is reset on every transmit, including resends, which restarts the age that
            // GetNextPacketID uses to reclaim ids.
            packet.CreatedAt = DateTime.Now;
            OnSendCache(packet.Chunks, false);
        }

        private void SendPacketCore(byte[] data)
        {
            var list = new List<byte[]>();
            list.Add(data);
            OnSendCache(list, false);
        }

        internal SendPacket ManagePriorityPacket(SendPacket packet, bool isCls)
        {
            // isCls clears the queue and resets the send state. A null packet dequeues the next
            // one only if the state was false, or sets the state false when the queue is empty.
            // Any other packet is either transmitted at once or queued.
            lock (pendingPackets)
            {
                if (isCls)
                {
                    SwapSendState(false);
                    pendingPackets.Clear();
                    return null;
                }
                if (packet == null)
                {
                    if (pendingPackets.Count > 0)
                    {
                        // The swap sets the state to true; if it was already true, nothing is
                        // returned and the packet stays queued.
                        if (!SwapSendState(true)) return pendingPackets.Dequeue();
                    }
                    else
                    {
                        SwapSendState(false);
                    }
                }
                else
                {
                    lock (sendPacketMap)
                    {
                        // If nothing was in progress, the packet goes out now and the state stays
                        // true; otherwise it waits in pendingPackets.
                        if (!SwapSendState(true))
                        {
                            TransmitPacket(packet);
                            return null;
                        }
                    }
                    pendingPackets.Enqueue(packet);
                }
            }
            return null;
        }

        /// <summary>
        ///     true,wait ; false,run
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        internal bool SwapSendState(bool state)
        {
            // Returns the previous state while setting the new one in a single locked step. If two
            // threads both pass true, only the first sees false and starts sending.
            bool temp;
            lock (sendStateLock)
            {
                temp = SendState;
                SetSendState(state);
            }
            return temp;
        }

        #endregion

        #region socket send receive

        protected override void SendHeart()
        {
            // A heartbeat goes out only when the link is idle: not closed by the user, no queued
            // frames, no send in progress, and at least 9 seconds since SendTime.
            if (IsClosedByUser) return;
            if (SendDataCount > 0) return;
            if (IsSending) return;
            if (DateTime.Now.Subtract(SendTime).TotalSeconds < 9) return;
            SendCommand(MessageType.SendHeart, 0);
        }

        /// <summary>
        ///     处理数据
        /// </summary>
        /// <param name="data"></param>
        protected override bool OnReceiveCallBack(byte[] data)
        {
            // The lock keeps bytes from overlapping callbacks appended and parsed in arrival
            // order.
            lock (receiveBufLock)
            {
                receiveCache.AddRange(data);
                return PacketAddressing();
            }
        }

        #endregion

        #region ###队列消息处理###

        private byte[] OnSendCache(List<byte[]> data, bool isCls)
        {
            // isCls clears the queue. Null data dequeues one frame, or returns null when the queue
            // is empty. A list is enqueued whole, or dropped when not connected, and then
            // WriteSendCache runs while the lock is still held.
            lock (SendCache)
            {
                if (isCls)
                {
                    SendCache.Clear();
                }
                else if (data == null)
                {
                    if (SendCache.Count > 0)
                        return SendCache.Dequeue();
                }
                else
                {
                    if (State != SocketState.Connect) return null;
                    foreach (var item in data)
                    {
                        SendCache.Enqueue(item);
                    }
                    WriteSendCache(false);
                }
            }
            return null;
        }

        private void WriteSendCache(object state)
        {
            lock (checkLock)
            {
                bool force = (bool)state;
                // A send in progress for more than 50 seconds is treated as stalled, so IsSending
                // and the send state are reset. The first time, SlowWarning is set and a server
                // sends a SlowWarning frame directly without queuing it.
                if (IsSending && !force && DateTime.Now.Subtract(SendTime).TotalSeconds > 50)
                {
                    if (!SlowWarning)
                    {
                        SlowWarning = true;
                        if (Owner.IsServer)
                            OnSendData(BuildCommand(MessageType.SlowWarning, 0), false);
                    }
                    IsSending = false;
                    SwapSendState(false);
                    return;
                }
                // When another send is running, the work is handed to ProcessSendQueue instead of
                // writing at the same time.
                if (IsSending && !force)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Owner.ProcessSendQueue), this);
                    return;
                }
                IsSending = true;
            }
            // The frame is taken outside checkLock; an empty queue clears IsSending and lets
            // ProcessSendQueue supply more work.
            var data = OnSendCache(null, false);
            if (data == null)
            {
                IsSending = false;
                ThreadPool.QueueUserWorkItem(new WaitCallback(Owner.ProcessSendQueue), this);
            }
            else
            {
                OnSendData(data, true);
            }
        }

        #endregion
    }
}
