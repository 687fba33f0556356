/*
 * Opens TCP connections on either side and wraps each one in a SocketWork that reports back to its
 * owning NetBase. On the client, every Connect overload ends up in the array form, which builds a
 * SocketWork over the endpoint list and calls ConnectTo(0). On the server, Listen starts a
 * SocketListener and arms BeginAccept. Each AcceptClient callback queues the next accept on the
 * thread pool before it handles the current socket. It then applies the connection cap, starts
 * receiving, registers the work and raises the connect event. SocketWork turns connect and receive
 * callbacks into the owner's events and releases its socket in Close and Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Ax.Tools;

namespace Ax.Net
{
    public class SocketClient : NetBase
    {
        public SocketClient()
        { }

        /// <summary>
        /// 与服务器端建立连接
        /// </summary>
        /// <param name="serverList">IPEndPoint(IP+端口)列表</param>
        public SocketWork Connect(IPEndPoint[] serverList)
        {
            SocketWork socket = new SocketWork(this, serverList);
            socket.ConnectTo(0);
            return socket;
        }

        /// <summary>
        /// 与服务器端建立连接
        /// </summary>
        /// <param name="ipe">IPEndPoint(IP+端口)</param>
        public SocketWork Connect(IPEndPoint ipe)
        {
            IPEndPoint[] ipList = new IPEndPoint[] { ipe };
            return Connect(ipList);
        }

        /// <summary>
        /// 与服务器端建立连接
        /// </summary>
        /// <param name="addr">IP地址</param>
        /// <param name="port">端口</param>
        public SocketWork Connect(string addr, int port)
        {
            IPEndPoint remoteEndPoint = null;
            // IPAddress.Parse rejects a malformed or null address, and IPEndPoint rejects a port
            // outside 0 to 65535. Either failure is logged and null is returned, so callers of
            // this overload must check for null.
            try { remoteEndPoint = new IPEndPoint(IPAddress.Parse(addr), port); }
            catch { SysLog.WriteLog("Connect", "输入IP:" + addr + "地址不正确无法建立链接。"); return null; }
            IPEndPoint[] ipList = new IPEndPoint[] { remoteEndPoint };
            return Connect(ipList);
        }
    }

    public class SocketServer : NetBase
    {
        public SocketServer()
        {
            // IsServer changes later behaviour in several places. CloseWork disables addresses
            // instead of updating InvalidAddr, RegisterWork always removes closed works, and
            // SocketWork.Close and Dispose take their server branches.
            IsServer = true;
        }

        /// <summary>
        /// TS-20090513-001.最大连接数目不能小于100个
        /// </summary>
        public int MaxConnectCount
        {
            get
            {
                return maxConnectCount;
            }
            set
            {
                // Values under 100 are raised to 100. Setting 50 stores 100, and setting 5000
                // stores 5000. The default of 2000 comes from NetBase.
                if (value < 100) { value = 100; }
                maxConnectCount = value;
            }
        }

        /// <summary>
        /// AcceptClient回调函数
        /// 完成监听线程异步回调函数并监听下一个客户端请求
        /// </summary>
        private void AcceptClient(IAsyncResult ia)
        {
            Socket tmpClient = null;
            SocketListener soIn = (SocketListener)ia.AsyncState;
            // A failed EndAccept leaves tmpClient null, and the accept loop still continues below.
            try { tmpClient = soIn.GetSocket().EndAccept(ia); }
            catch { }

            // The next accept is queued before this socket is examined. The listener therefore
            // keeps accepting even when this connection is refused or its setup fails.
            ThreadPool.QueueUserWorkItem(new WaitCallback(AwaitCallBack), soIn);
            //连接数量检定
            if (WorkSocketList.Count >= maxConnectCount)
            {
                SysLog.WriteLog("TCP连接过载", string.Empty);
                tmpClient?.Close();
                return;
            }
            if (tmpClient != null)
            {
                string ep = string.Empty;
                try
                {
                    // Reading RemoteEndPoint throws once the socket is unusable. Such a socket is
                    // closed and dropped without creating a work.
                    ep = tmpClient.RemoteEndPoint.ToString();
                }
                catch
                {
                    tmpClient.Close();
                    return;
                }

                // CreateWork is virtual, so a subclass decides the concrete work type for each
                // accepted socket.
                WorkBase work = CreateWork(tmpClient);
                work.SetRemoteEndPoint(ep);
                // Receiving starts before registration. If StartReceive fails, the work is never
                // registered. If RegisterWork refuses it because its state is not Connect,
                // OnAccepted is skipped and no connect event fires.
                if (work.StartReceive() == false) { return; }
                bool eventResult = RegisterWork(work, true);
                //通过无误加后。
                //1.开始接收数据。2.激活连接完成事件。
                if (eventResult == false) { return; }
                OnAccepted(work);
            }
        }

        //为接受的Socket创建工作对象
        internal virtual WorkBase CreateWork(Socket socket)
        {
            return new SocketWork(this, socket);
        }

        //注册成功后激活连接
        internal virtual void OnAccepted(WorkBase work)
        {
            // IsStopping true marks the work as ready. RaiseReceive waits for it and the broadcast
            // loop skips works without it, so it is set before the event is raised.
            work.IsStopping = true;
            //激活连接事件
            RaiseConnectChanged(work, work.State);
        }

        /// <summary>
        /// 异步处理
        /// </summary>
        private void AwaitCallBack(Object ar)
        {
            SocketListener so = (SocketListener)ar;
            //如果不成功则CLOSE掉然将3秒后再重新建立监听
            try
            {
                so.GetSocket().BeginAccept(new AsyncCallback(AcceptClient), so);
                return;
            }
            catch (Exception ex)
            {
                SysLog.WriteLog("AwaitCallBack", ex.Message);
            }

            // This is the recovery path. It closes the listening socket, waits 3 s, retries
            // Start(10000) every 3 s with no limit, and then recurses to arm BeginAccept on the
            // restarted listener.
            try { so.GetSocket().Close(); }
            catch { }
            Thread.Sleep(3000);
            while (so.Start(10000) == false)
            {
                Thread.Sleep(3000);
            }
            AwaitCallBack(so);
        }

        /// <summary>
        /// 监听指定的端口
        /// </summary>
        /// <param name="port"></param>
        public bool Listen(int port)
        {
            // IPAddress.Any listens on every local interface.
            IPEndPoint ipe = new IPEndPoint(IPAddress.Any, port);
            SocketListener so = new SocketListener(ipe);
            // If Start fails, this returns false with nothing armed. On success, the first
            // BeginAccept begins the AcceptClient chain.
            if (so.Start(10000) == false) { return false; }
            so.GetSocket().BeginAccept(new AsyncCallback(AcceptClient), so);
            return true;
        }

        public bool Listen(string addr, int port)
        {
            // A null address falls back to all interfaces. A malformed one returns false without a
            // log entry, unlike the client's Connect.
            if (addr == null) { return Listen(port); }
            IPEndPoint ipe = null;
            try { ipe = new IPEndPoint(IPAddress.Parse(addr), port); }
            catch { return false; }
            SocketListener so = new SocketListener(ipe);
            if (so.Start(10000) == false) { return false; }
            so.GetSocket().BeginAccept(new AsyncCallback(AcceptClient), so);
            return true;
        }
    }

    public class SocketWork : WorkBase
    {
        private SocketWork()
        {
        }

        /// <summary>
        /// Shared setup for both internal constructors below. It sets the owner, an empty remote
        /// endpoint, an empty InvalidAddr map and a receive buffer of the owner's BufferSize (8 KB
        /// by default).
        /// </summary>
        internal SocketWork(NetBase netBase)
        {
            this.Owner = netBase;
            SetRemoteEndPoint(string.Empty);
            this.InvalidAddr = new Dictionary<int, int>();
            receiveBuf = new byte[netBase.BufferSize];
        }

        /// <summary>
        /// Used for accepted sockets. The state is set to Connect here because RegisterWork only
        /// adds works in that state.
        /// </summary>
        internal SocketWork(NetBase netBase, Socket socket)
            : this(netBase)
        {
            this.ClientSocket = socket;
            this.ClientSocket.ReceiveBufferSize = this.Owner.BufferSize;
            SetState(SocketState.Connect);
        }

        /// <summary>
        /// Used for outgoing connections. No state is set here.
        /// </summary>
        internal SocketWork(NetBase netBase, IPEndPoint[] serverList)
            : this(netBase)
        {
            ServerList = serverList;
        }

        protected override void OnConnectCallback()
        {
            IsStopping = true;
            Owner.RaiseConnectChanged(this, State);
        }

        protected override bool OnReceiveCallBack(byte[] data)
        {
            // Mark is never set here, so receivers see 0. Owner.RaiseReceive may block for about 3
            // s waiting for IsStopping.
            ReceiveData receiveData = new ReceiveData();
            receiveData.SetData(data);
            Owner.RaiseReceive(this, receiveData);
            return true;
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="sendData"></param>
        /// <returns></returns>
        public bool SendPacket(byte[] sendData)
        {
            // Returns true whatever OnSendData does.
            OnSendData(sendData, false);
            return true;
        }

        /// <summary>
        /// 关闭句柄
        /// </summary>
        /// <param name="reuseSocket"></param>
        public override void Close(bool reuseSocket, byte tag = 0)
        {
            // Set first because CloseWork reads IsClosedByUser to choose between Failure and
            // Abnormal.
            IsClosedByUser = true;
            if (Owner.IsServer)
            {
                // On a server both arguments are ignored. After 500 ms the work goes to
                // SocketColseHandle with 2.
                Thread.Sleep(500);
                SocketColseHandle(2);
                return;
            }
            // On a client, reuseSocket true only clears AbnormalDisabled and returns. False sets
            // it, so RegisterWork removes the work from the list and queues DisposeWork.
            this.AbnormalDisabled = !reuseSocket;
            if (this.AbnormalDisabled != true) { return; }
            Owner.RegisterWork(this, false);
        }

        /// <summary>
        /// 销毁句柄
        /// </summary>
        public override void Dispose()
        {
            // Cleared first, even when the socket is already null, so broadcasts and RaiseReceive
            // stop treating the work as ready.
            IsStopping = false;

            if (ClientSocket == null) { return; }

            // Shutdown and Disconnect throw on a socket that is already closed or not connected.
            // Those errors are swallowed so that Close still runs.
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
            IsSending = false;
            // Tag is disposed only on the server side.
            if (!Owner.IsServer) { return; }
            if (Tag != null) { Tag.Dispose(); }
        }
    }
}
