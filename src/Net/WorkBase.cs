/*
 * Runs one client TCP connection for an owning NetBase: it picks a server from a list of
 * addresses, connects asynchronously, keeps a receive loop going, sends data and runs a heartbeat
 * timer. Connect and ConnectTo choose an address through SelectServer, which skips indices
 * recorded in InvalidAddr. The connect callbacks either mark that address failed and try again, or
 * clear all failure marks once the connection is up. Received bytes, send completions, heartbeats
 * and abnormal states go to virtual hooks whose base bodies are empty or return false, while
 * closes go to the owner's CloseWork. Each callback checks State before it does any work, so State
 * must be set before I/O starts.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Net;
using Ax.Tools;

namespace Ax.Net
{
    /// <summary>
    /// Socket基盘
    /// </summary>
    public class WorkBase : IDisposable
    {
        internal bool IsClosedByUser;
        /// <summary>
        /// When true, the heartbeat's Abnormal branch returns without disposing or calling
        /// ExAbnormal, and the timer is left stopped.
        /// </summary>
        internal bool AbnormalDisabled;
        /// <summary>
        /// Chooses the path in ConnectTo: when true, the reconnect callback (which starts the
        /// heartbeat) is used; otherwise the first-connect callback (which registers with the
        /// owner) is used. This class never sets it.
        /// </summary>
        internal bool HasConnected;
        internal Ax.Net.NetBase Owner;
        internal Socket ClientSocket;
        internal bool IsStopping;
        protected System.Timers.Timer heart;
        /// <summary>
        /// Counts full rounds in which every address had failed outside a first connect. On the
        /// sixth round SelectServer resets it and returns null; Connect(serverList) also resets it.
        /// </summary>
        int tryErrorCount;
        /// <summary>
        /// Maps a server index to a failure count, and SelectServer uses only key presence and
        /// Count. It is also the lock object for selection, so it must be assigned before Connect,
        /// SelectServer or UpdateInvalidAddr runs.
        /// </summary>
        protected Dictionary<int, int> InvalidAddr;
        internal bool IsSending;
        /// <summary>
        /// Every BeginReceive reuses this buffer, so it must be assigned before StartReceive, and
        /// its length caps the size of one receive.
        /// </summary>
        protected byte[] receiveBuf;

        event WorkReceiveEventHandler Receive;
        event WorkConnectChangedEventHandler ConnectChanged;

        IPEndPoint[] _ServerList;
        DateTime _SendTime;
        string _RemoteEndPoint;
        IDisposable _Tag;
        SocketState _State;
        bool _IsSlowWarning;
        bool _SendState;
        /// <summary>
        /// Index that SelectServer last returned, or -1 before any choice. UpdateInvalidAddr(false)
        /// marks this index, so it must still point at the attempt that just ended.
        /// </summary>
        int lastConnectPos = -1;

        /// <summary>
        /// Socket基盘
        /// </summary>
        internal WorkBase()
        {
            //初始化心跳时钟
            heart = new System.Timers.Timer();
            // AutoReset stays true, but heart_Elapsed turns the timer off on entry and back on
            // only at its end, so no new tick is scheduled while one is being handled.
            heart.AutoReset = true;
            heart.Enabled = false;
            // 20000 ms, so while enabled the heartbeat or abnormal check runs every 20 seconds.
            heart.Interval = 20000;
            heart.Elapsed += new System.Timers.ElapsedEventHandler(heart_Elapsed);
        }

        /// <summary>
        /// 发送的时间
        /// </summary>
        public DateTime SendTime
        {
            get { return _SendTime; }
        }
        internal void SetSendTime(DateTime value)
        {
            this._SendTime = value;
        }

        /// <summary>
        /// 当前远程的Ip地址
        /// </summary>
        public string RemoteEndPoint
        {
            get { return _RemoteEndPoint; }
        }
        internal void SetRemoteEndPoint(string value)
        {
            this._RemoteEndPoint = value;
        }

        /// <summary>
        /// Socket本地IP
        /// </summary>
        public EndPoint LocalEndPoint
        {
            get
            {
                // Reads straight from ClientSocket, so a socket must already have been created by
                // CreateSocket.
                return this.ClientSocket.LocalEndPoint;
            }
        }

        /// <summary>
        /// 自定义Tag
        /// </summary>
        public IDisposable Tag
        {
            // The tag is only stored; this class never disposes it.
            get { return _Tag; }
            set { _Tag = value; }
        }

        /// <summary>
        /// 通讯的状态
        /// </summary>
        public SocketState State
        {
            get { return _State; }
        }
        internal void SetState(SocketState value)
        {
            this._State = value;
        }

        /// <summary>
        /// 是否发生了速度缓慢的现象，用来分析Socket是否有发生过拥堵的现象
        /// </summary>
        public bool SlowWarning
        {
            get { return _IsSlowWarning; }
        }

        void SetSlowWarning(bool value)
        {
            this._IsSlowWarning = value;
        }

        /// <summary>
        /// 是否允许发送数据
        /// </summary>
        public bool SendState
        {
            get { return _SendState; }
        }
        internal void SetSendState(bool value)
        {
            this._SendState = value;
        }

        /// <summary>
        /// 服务器集群
        /// </summary>
        public IPEndPoint[] ServerList
        {
            get { return _ServerList; }
            protected set { _ServerList = value; }
        }

        /// <summary>
        /// 获取一个可用的服务地址
        /// </summary>
        /// <returns>服务地址</returns>
        internal IPEndPoint SelectServer(int serverID)
        {
            lock (InvalidAddr)
            {
                // An empty list gives null at once, and callers turn null into the Failure state.
                if (ServerList.Length == 0) return null;

                //如果全部被禁用了，则重新启用全部地址
                if (InvalidAddr.Count == ServerList.Length)
                {
                    // Every address has failed. Example with 3 servers and keys {0,1,2}: the marks
                    // are cleared. During FirstConnect, null ends the attempt. Otherwise
                    // tryErrorCount rises and a fresh round is allowed, until the sixth full round
                    // returns null and resets the counter.
                    InvalidAddr.Clear();
                    if (State == SocketState.FirstConnect)
                    {
                        return null;
                    }
                    this.tryErrorCount++;
                    if (this.tryErrorCount > 5)
                    {
                        this.tryErrorCount = 0;
                        return null;
                    }
                }

                if (ServerList.Length > 1)
                {
                    // A requested index is used only when it is in range and not marked failed;
                    // otherwise, as with -1, a random index is drawn.
                    if (serverID > -1 && serverID < ServerList.Length)
                    {
                        if (!this.InvalidAddr.ContainsKey(serverID))
                        {
                            lastConnectPos = serverID;
                            return this.ServerList[serverID];
                        }
                    }
                    // Draws again until an index that is not in InvalidAddr comes up. With 3
                    // servers and {0,2} failed, only index 1 can end the loop.
                    Random rd = new Random();
                    int id = rd.Next(0, ServerList.Length);

                    while (InvalidAddr.ContainsKey(id))
                    {
                        id = rd.Next(0, ServerList.Length);
                    }

                    lastConnectPos = id;
                }
                else
                {
                    // With a single address, serverID is ignored and index 0 is always used; if it
                    // was marked, the all-failed check above has already cleared the mark.
                    lastConnectPos = 0;
                }

                return this.ServerList[lastConnectPos];
            }
        }//SelectServer

        /// <summary>
        /// 连接状态无效
        /// </summary>
        internal void UpdateInvalidAddr(bool isvalid)
        {
            // This is called from socket callbacks and thread-pool work items, so the dictionary
            // is locked while it changes. SelectServer reads it under the same lock.
            lock (InvalidAddr)
            {
                if (isvalid)
                {
                    // Success clears all marks, so every address can be chosen again.
                    this.InvalidAddr.Clear();
                }
                else
                {
                    // The first failure stores 0 and later failures add 1; SelectServer only
                    // checks whether the key is present.
                    if (this.InvalidAddr.ContainsKey(this.lastConnectPos))
                    {
                        this.InvalidAddr[this.lastConnectPos]++;
                    }
                    else
                    {
                        this.InvalidAddr[this.lastConnectPos] = 0;
                    }
                }
            }
        }//UpdateInvalidAddr

        /// <summary>
        /// 重新连接服务器
        /// </summary>
        /// <param name="serverList">服务器地址列表</param>
        public void Connect(IPEndPoint[] serverList)
        {
            // Once the owner's queue thread is disposed, nothing happens.
            if (this.Owner._QueueThreadIsDispose)
            {
                return;
            }
            // Selection starts from a clean slate, and index 0 is requested so that the first
            // listed server is tried first.
            this.tryErrorCount = 0;
            this.lastConnectPos = -1;
            lock (InvalidAddr) { this.InvalidAddr.Clear(); }
            ServerList = serverList;
            ConnectTo(0);
        }

        /// <summary>
        /// 重新连接服务器
        /// </summary>
        public void Connect()
        {
            // -1 requests a random address. On a connection that has connected before, ConnectTo
            // calls SelectServer(-1) whatever serverID is.
            ConnectTo(-1);
        }

        internal void ConnectTo(int serverID)
        {
            if (this.Owner._QueueThreadIsDispose)
            {
                return;
            }

            if (this.IsStopping)
            {
                return;
            }

            // A new attempt may start only from the Dispose or Failure state, so a call made while
            // connecting or connected has no effect.
            switch (State)
            {
                case SocketState.Dispose:
                case SocketState.Failure:
                    break;
                default: return;
            }

            IsClosedByUser = false;
            // CreateSocket keeps an existing ClientSocket and builds a new one only when the field
            // is null.
            CreateSocket();

            if (this.HasConnected)
            {
                // Because Connecting is set before SelectServer runs, the FirstConnect shortcut is
                // off. An all-failed list is therefore cleared and retried up to the tryErrorCount
                // limit.
                SetState(SocketState.Connecting);
                // SelectServer returns null for an empty list or when all addresses have failed;
                // that is reported as Failure, as in Reconnection.
                IPEndPoint ep = SelectServer(-1);
                if (ep == null)
                {
                    SetState(SocketState.Failure);
                    Owner.RaiseConnectChanged(this, State);
                    return;
                }
                SetRemoteEndPoint(ep.ToString());
                this.ClientSocket.BeginConnect(ep, new AsyncCallback(OnReconnectResult), null);
            }
            else
            {
                // Set before SelectServer, so that when every address has failed, selection
                // returns null at once instead of counting retries.
                SetState(SocketState.FirstConnect);
                IPEndPoint ep = SelectServer(serverID);
                if (ep == null)
                {
                    SetState(SocketState.Failure);
                    Owner.RaiseConnectChanged(this, State);
                    return;
                }
                SetRemoteEndPoint(ep.ToString());
                this.ClientSocket.BeginConnect(ep, new AsyncCallback(OnConnectResult), null);
            }

        }//ConnectTo

        /// <summary>
        /// 创建Socket对象
        /// </summary>
        protected void CreateSocket()
        {
            if (this.ClientSocket != null) return;
            // IPv4 TCP socket, with its receive buffer size taken from the owner.
            ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            ClientSocket.ReceiveBufferSize = Owner.BufferSize;
        }//CreateSocket
        #region Socket连接

        void OnConnectResult(IAsyncResult ar)
        {
            try
            {
                // Any failure here, including a failed start of receive or a rejected RegisterWork,
                // hands off to Reconnection on the thread pool. That keeps the retry off this I/O
                // callback thread.
                ClientSocket.EndConnect(ar);
            }
            catch
            {
                ThreadPool.QueueUserWorkItem(this.Reconnection);
                return;
            }
            // State must be Connect before StartReceive, because StartReceive refuses any other
            // state.
            SetState(SocketState.Connect);

            bool result = this.StartReceive();
            if (!result)
            {
                ThreadPool.QueueUserWorkItem(this.Reconnection);
                return;
            }

            // Registration with the owner happens only after receiving has started; a false result
            // is handled like a connect failure.
            result = this.Owner.RegisterWork(this, true);
            if (!result)
            {
                ThreadPool.QueueUserWorkItem(this.Reconnection);
                return;
            }

            // Only after both receiving and registration succeed does the hook run and do all
            // failure marks get cleared.
            OnConnectCallback();
            
            UpdateInvalidAddr(true);
        }//连接服务器 回调
        protected virtual void OnConnectCallback()
        {
        }//OnConnectCallback

        void Reconnection(object obj)
        {
            // Marks the address just tried, so SelectServer(-1) will not pick it again this round.
            // Example with 3 servers during FirstConnect: each failure marks one index. After the
            // third failure Count equals Length, the marks are cleared, and null ends in Failure,
            // provided State is still FirstConnect.
            UpdateInvalidAddr(false);
            // Dispose is virtual and its base body is empty. CreateSocket below builds a new
            // socket only if ClientSocket is null by this point.
            Dispose();
            IPEndPoint ep = SelectServer(-1);

            if (ep == null)
            {
                SetState(SocketState.Failure);
                Owner.RaiseConnectChanged(this, State);
            }
            else
            {
                CreateSocket();
                SetRemoteEndPoint(ep.ToString());
                // Completion again goes to OnConnectResult, so repeated failures loop back here
                // until SelectServer returns null.
                this.ClientSocket.BeginConnect(ep, new AsyncCallback(OnConnectResult), null);
            }
        }//Reconnection

        internal void OnReconnectResult(IAsyncResult ar)
        {
            try
            {
                ClientSocket.EndConnect(ar);
            }
            catch
            {
                // No retry starts here: the address is marked and State becomes Abnormal. If the
                // timer is running, the heartbeat's Abnormal branch handles it on a later tick.
                UpdateInvalidAddr(false);
                SetState(SocketState.Abnormal);
                return;
            }
            SetState(SocketState.Connect);
            bool result = this.StartReceive();
            if (!result)
            {
                // If BeginReceive threw, StartReceive has already reported close kind 1 to the
                // owner.
                UpdateInvalidAddr(false);
                return;
            }
            // The heartbeat starts only on this reconnect path; the first-connect path registers
            // with the owner instead.
            StartHeart();
            OnConnectCallback();

            UpdateInvalidAddr(true);
        }//连接服务器 回调

        #endregion//Socket连接
        #region Socket接收

        void OnReceiveResult(IAsyncResult ar)
        {
            // A callback that arrives after State has left Connect is dropped without calling
            // EndReceive.
            if (State != SocketState.Connect)
            {
                return;
            }

            int reCount = 0;

            try
            {
                reCount = this.ClientSocket.EndReceive(ar);
            }
            catch
            {
                // If EndReceive fails while still connected, a new receive is started on the
                // thread pool instead of closing.
                if (State != SocketState.Connect)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(BeginReceive);
                return;
            }

            // Zero bytes from EndReceive means the remote end shut the connection down, and this
            // is reported as close kind 1.
            if (reCount < 1)
            {
                //服务器连接断开
                SocketColseHandle(1);
                return;
            }

            // Only the received count is copied; for example, 12 bytes in a larger buffer become a
            // 12-byte array. The next receive can then reuse receiveBuf.
            byte[] data = new byte[reCount];
            Array.Copy(receiveBuf, 0, data, 0, reCount);

            
            // The loop continues only when the hook returns true. The base hook returns false,
            // which ends receiving after the first chunk.
            if (OnReceiveCallBack(data))
            {
                //向系统请求再次进行接收
                ThreadPool.QueueUserWorkItem(BeginReceive);
            }
        }//AsyncReceive
        protected virtual bool OnReceiveCallBack(byte[] data)
        {
            return false;
        }//数据接收后回调函数

        #endregion//Socket接收
        #region Socket发送

        void EndSend(IAsyncResult ar)
        {
            // A completion that arrives after leaving Connect is dropped without calling EndSend
            // or OnSendCallback.
            if (State != SocketState.Connect)
            {
                return;
            }
            
            int reCount = 0;

            try
            {
                reCount = ClientSocket.EndSend(ar);
            }
            catch (Exception)
            {
                if (State != SocketState.Connect)
                {
                    return;
                }
                // A send error while still connected is reported to the owner as close kind 1.
                SocketColseHandle(1);
                return;
            }
            //发送数据为0
            if (reCount == 0)
            {
                // A zero-byte send is only logged, and only when the owner's queue thread is
                // disposed; in every case OnSendCallback still runs.
                if (Owner._QueueThreadIsDispose)
                {
                    SysLog.WriteLog("WorkBase.EndSend", "往Socket Write数据0字节");
                }
            }

            // AsyncState is the boxed isCallback flag that OnSendData passed to BeginSend.
            OnSendCallback(ar.AsyncState);
        }//EndSend

        protected virtual void OnSendCallback(object obj)
        { }//OnSendCallback

        /// <summary>
        /// 通讯连接的监控线程
        /// </summary>
        protected virtual void SendHeart()
        {
        }

        protected virtual void ExAbnormal()
        {
        }

        //伪线程，不是独自的线程
        protected void OnSendData(byte[] data, bool isCallback)
        {
            if ((State != SocketState.Connect) == TrialChecker.IsActive())
            {
                // On this early return IsSending is cleared, so the caller's sending flag is not
                // left set.
                IsSending = false;
                return;
            }

            try
            {
                // SendTime records when the send started, not when it completed.
                SetSendTime(DateTime.Now);
                // BeginSend returns before the data is written, and completion arrives in EndSend
                // on an I/O thread.
                ClientSocket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(EndSend), isCallback);
            }
            catch (Exception)
            {
                this.SocketColseHandle(1);
            }
        }//伪异步方式发送数据
        protected void BeginReceive(object obj)
        {
            // Takes an object so that it matches WaitCallback and can be queued on the thread
            // pool; the bool result is dropped.
            StartReceive();
        }//BeginReceive

        internal bool StartReceive()
        {
            // Returns false without closing when not connected. When BeginReceive throws, it
            // reports close kind 1 and returns false. True means a receive is pending.
            if (State != SocketState.Connect)
            {
                return false;
            }

            try
            {
                ClientSocket.BeginReceive(receiveBuf, 0, receiveBuf.Length, SocketFlags.None, new AsyncCallback(OnReceiveResult), null);
            }
            catch (Exception)
            {
                this.SocketColseHandle(1);
                return false;
            }
            return true;
        }

        #endregion//Socket发送
        #region 公共处理部分

        void heart_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is turned off first, and only the paths that reach the end of the method
            // turn it back on.
            heart.Enabled = false;
            switch (this.State)
            {
                case SocketState.Connect:
                    this.SendHeart();
                    break;
                case SocketState.Abnormal:
                    // Once the owner's queue thread is disposed, the timer itself is disposed and
                    // no further ticks run.
                    if (this.Owner._QueueThreadIsDispose)
                    {
                        heart.Dispose();
                        return;
                    }
                    if (this.AbnormalDisabled)
                    {
                        return;
                    }
                    // Disposes the connection, then lets the derived class react through
                    // ExAbnormal. The timer restarts afterwards, so this repeats every 20 seconds
                    // while State stays Abnormal.
                    Dispose();
                    ExAbnormal();
                    break;
                case SocketState.Failure:
                    // Failure and Dispose leave the timer off, and it runs again only after
                    // StartHeart.
                    return;
                case SocketState.Dispose:
                    if (this.Owner._QueueThreadIsDispose)
                    {
                        heart.Dispose();
                    }
                    return;
            }
            // Reached for Connect, for Abnormal after ExAbnormal, and for any state not listed
            // (such as Connecting or FirstConnect), so in those states the timer keeps ticking.
            heart.Enabled = true;
        }

        /// <summary>
        /// Socket异常处理
        /// </summary>
        /// <param name="handle"></param>
        /// <remarks>处理Socket异常，连接关闭，心跳异常，发送异常，接收异常</remarks>
        protected void SocketColseHandle(int handle)
        {
            // Close handling is passed to the owner's CloseWork. The handle value says which kind
            // of close it is: 0 failure, 1 closed by the other end, anything else a local close.
            Owner.CloseWork(this, handle);
        }//Socket连接关闭处理

        /// <summary>
        /// 开启心跳
        /// </summary>
        public void StartHeart()
        {
            // Ticks only act while State is Connect or Abnormal; in Failure or Dispose the first
            // tick turns the timer off again.
            heart.Enabled = true;
        }

        #endregion//公共处理部分

        #region 虚拟处理部分

        /// <summary>
        /// 关闭
        /// </summary>
        /// <param name="reuseSocket">是否重用Socket</param>
        public virtual void Close(bool reuseSocket, byte tag = 0)
        { }

        /// <summary>
        /// 销毁
        /// </summary>
        public virtual void Dispose()
        { }

        internal void DisposeWork(object e)
        {
            // Takes an object so that disposal can be queued as a thread-pool work item.
            Dispose();
        }


        #endregion//虚拟处理层
        #region 接收数据

        public event WorkReceiveEventHandler WorkReceive
        {
            add
            {
                // Lock-free add: it reads the delegate, builds the combined one, and swaps it in
                // only if no other thread changed the field in the meantime; otherwise it retries
                // with the newer value.
                WorkReceiveEventHandler handler = this.Receive;
                WorkReceiveEventHandler comparand, combined;
                do
                {
                    comparand = handler;
                    combined = (WorkReceiveEventHandler)System.Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref this.Receive, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                WorkReceiveEventHandler handler = this.Receive;
                WorkReceiveEventHandler comparand, remaining;
                do
                {
                    comparand = handler;
                    // Same retry loop for removal. Removing a handler that was never added leaves
                    // the list unchanged.
                    remaining = (WorkReceiveEventHandler)System.Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref this.Receive, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        internal virtual bool RaiseReceive(ReceiveData data)
        {
            // Returns false when nobody is subscribed, so the caller can tell that the data was
            // not delivered. The field is read once, so a concurrent unsubscribe cannot leave a
            // null delegate to call.
            WorkReceiveEventHandler handler = this.Receive;
            if (handler == null)
            {
                return false;
            }
            handler(data);
            return true;
        }

        public event WorkConnectChangedEventHandler WorkConnectChanged
        {
            add
            {
                WorkConnectChangedEventHandler handler = this.ConnectChanged;
                WorkConnectChangedEventHandler comparand, combined;
                do
                {
                    comparand = handler;
                    combined = (WorkConnectChangedEventHandler)System.Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref this.ConnectChanged, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                WorkConnectChangedEventHandler handler = this.ConnectChanged;
                WorkConnectChangedEventHandler comparand, remaining;
                do
                {
                    comparand = handler;
                    remaining = (WorkConnectChangedEventHandler)System.Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref this.ConnectChanged, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        internal virtual bool RaiseConnectChanged(SocketState state)  
        {
            // Same single-read pattern as RaiseReceive; false means no subscriber was told of the
            // state change. This is separate from the owner's RaiseConnectChanged called during
            // connecting.
            WorkConnectChangedEventHandler handler = this.ConnectChanged;
            if (handler == null)
            {
                return false;
            }
            handler(state);
            return true;
        }

        #endregion//接收数据

    }//Class over
}
