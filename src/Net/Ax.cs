/*
 * Shared base for client and server: it keeps the list of live works, splits outgoing data into
 * framed chunks, drains a broadcast queue and raises the public events. WorkSocketList changes
 * only through RegisterWork under objectWorks, and SocketWorks hands out a cached array snapshot
 * that is rebuilt after each change. BroadcastPacket enqueues a SendData and queues
 * ProcessSendQueue with null. That path dequeues items one by one, splits each into a SendPacket
 * and gives it to every matching ready TcpWork. ProcessSendQueue given a work sends that work's
 * next item instead. CloseWork moves a work out of Connect once, unregisters it and raises
 * ConnectChanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using Ax.Tools;

namespace Ax.Net
{
    //网络基类
    public abstract class NetBase
    {
        //用于判断是否服务端
        internal bool IsServer = false;
        //包头长度
        internal int HeaderLength = 7;
        //缓冲区大小
        internal int BufferSize = 8 * 1024;
        //最大链接数
        protected int maxConnectCount = 2000;
        //已销毁，停止重连
        internal bool _QueueThreadIsDispose = false;

        /// <summary>
        /// Every add and remove goes through RegisterWork while holding objectWorks.
        /// </summary>
        protected List<WorkBase> WorkSocketList;
        //工作的socket，避免重复枚举链接
        private bool workUpdate = true;
        /// <summary>
        /// Guards WorkSocketList, the workClient snapshot and the workUpdate flag together.
        /// </summary>
        private object objectWorks = new object();
        /// <summary>
        /// Cached copy of WorkSocketList returned by SocketWorks. It is rebuilt only when
        /// workUpdate is set.
        /// </summary>
        private WorkBase[] workClient = null;
        //发送队列
        private Queue<SendData> sendDataQueue = null;
        //发送状态
        private bool sendDataListState = false;
        /// <summary>
        /// Guards both the broadcast draining flag and the sendId counter.
        /// </summary>
        private object sendDataListlocker = new object();
        //发送ID
        private int sendId = 100;

        //连接状态改变
        private ConnectChangedEventHandler connectChanged;
        //重新连接
        private ReconnectedEventHandler reconnected;
        //发送开始
        private SendBeginEventHandler sendBegin;
        //发送完成
        private SendOverEventHandler sendOver;
        //发送失败
        private SendFailureEventHandler sendFailure;
        //接收完成
        private ReceiveEventHandler receiveed;
        //接收ping返回
        private PingBackEventHandler pingBack;
        //网络慢时触发
        private SlowEventHandler netSlow;
        //广播类型改变
        private BroadcastTypeChangedEventHandle broadcastTypeChanged;

        public NetBase()
        {
            sendDataQueue = new Queue<SendData>();
            WorkSocketList = new List<WorkBase>();
        }

        //返回链接用户数组
        public WorkBase[] SocketWorks
        {
            get
            {
                // workUpdate starts true, so the first read builds the array. Later reads reuse it
                // until RegisterWork marks a change. Concurrent callers may share the same array,
                // so treat it as read-only.
                if (workUpdate)
                {
                    lock (objectWorks) { workClient = WorkSocketList.ToArray(); workUpdate = false; }
                }
                return workClient;
            }
        }

        //返回链接用户数量
        public int ConnectCount
        {
            // Counts the live list, not the snapshot.
            get { return WorkSocketList.Count; }
        }

        private int sendTimeout = 1;
        public int SendTimeout
        {
            get
            {
                return sendTimeout;
            }
            set
            {
                sendTimeout = value;
            }
        }

        /// <summary>
        /// The base answer is false for every address. CloseWork therefore reaches
        /// DisableAddressHandle only in a subclass that overrides this.
        /// </summary>
        internal virtual bool IsAddressAllowed(String adreess, bool Add)
        {
            return false;
        }

        //失效IP
        protected virtual void DisableAddressHandle(string addr, bool isAdd)
        {
        }

        //关闭work,主要用于错误操作关闭,tag 0:异常1:正常退出
        internal void CloseWork(WorkBase work, int tag)
        {
            // Captured as a fallback before the lock. Every path that reaches the event replaces
            // it in the switch.
            SocketState state = work.State;
            string host;
            lock (work)
            {
                // Only a work still in Connect is closed. A second call finds Closeing or the
                // final state and returns, so ConnectChanged fires once per connection.
                if (work.State != SocketState.Connect) return;

                if (!work.IsStopping)
                {
                    if (IsServer)
                    {
                        host = work.RemoteEndPoint.Split(':')[0];
                        if (IsAddressAllowed(host, false) == true)
                            DisableAddressHandle(host, true);
                    }
                    else
                    {
                        work.UpdateInvalidAddr(false);
                    }
                }

                // Closeing is set before unregistering so that concurrent calls already see the
                // work as leaving.
                work.SetState(SocketState.Closeing);
                // On a server the work is always removed; on a client it is removed only when
                // AbnormalDisabled is set. In both cases DisposeWork is queued.
                RegisterWork(work, false);

                // Tag 0 gives Failure. Tag 1 gives Failure when IsClosedByUser is set and Abnormal
                // otherwise. Any other tag gives Dispose.
                switch (tag)
                {
                    //对方强制关闭
                    case 0: state = SocketState.Failure;
                        break;
                    //正常关闭
                    case 1:
                        //如果标识为失败退出，则改为失败，
                        if (work.IsClosedByUser) { state = SocketState.Failure; }
                        else { state = SocketState.Abnormal; }
                        break;
                    //本地主动关闭
                    default: state = SocketState.Dispose; break;
                }
                //在关闭前要修改链接状态，以免引发二次关闭
                work.SetState(state);
            }
            // Raised after the lock is released, with the state chosen above.
            RaiseConnectChanged(work, state);
            //清除链接池
            GC.Collect();
        }

        /// <summary>
        /// Returns false only when an add is refused because the work is not in Connect. Removal
        /// always returns true.
        /// </summary>
        internal bool RegisterWork(WorkBase work, bool Add)
        {
            lock (objectWorks)
            {
                //增加链接
                if (Add == true)
                {
                    if (work.State != SocketState.Connect)
                    {
                        return false;
                    }
                    WorkSocketList.Add(work);
                    //压入用户链接列表成功后，启动心跳
                    work.StartHeart();
                }
                else
                {
                    //如果是服务器或是客户端自行关闭不做重新连接处理
                    if (IsServer || work.AbnormalDisabled)
                    {
                        WorkSocketList.Remove(work);
                    }
                    //回收对象
                    ThreadPool.QueueUserWorkItem(new WaitCallback(work.DisposeWork));
                }
                // Set under the same lock, so the next SocketWorks read rebuilds the array.
                workUpdate = true;
            }
            return true;
        }

        //返回制定地址的链接
        public WorkBase GetSocketWork(string remoteEndPoint)
        {
            // Linear search over the snapshot by exact string match on RemoteEndPoint. The first
            // match wins, and null is returned when nothing matches.
            foreach (WorkBase work in SocketWorks)
            {
                if (work.RemoteEndPoint == remoteEndPoint)
                {
                    return work;
                }
            }
            return null;
        }

        //广播数据
        public void BroadcastPacket(byte mark, byte[] data, byte boradcastType)
        {
            //组合广播包
            SendData sendDataTagert = new SendData(string.Empty, mark, data, boradcastType);
            //加入列队
            SendDataQueueDequeue(sendDataTagert);
            // The SendData, with an empty id, was enqueued just above by calling
            // SendDataQueueDequeue with a non-null value. A null state selects the broadcast path
            // of ProcessSendQueue.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessSendQueue));
        }

        /// <summary>
        /// A null state drains the broadcast queue. Any other state is cast to TcpWork and triggers
        /// one send for that work.
        /// </summary>
        internal void ProcessSendQueue(object callSend)
        {
            if (callSend == null)
            {
                // Only one thread drains the broadcast queue at a time. A caller that finds the
                // flag set returns at once and leaves its queued item to the thread already
                // draining, which looks at the queue once more after clearing the flag.
                lock (sendDataListlocker)
                {
                    if (sendDataListState == true) { return; }
                    sendDataListState = true;
                }
                SendDataTimerCallBack();
                lock (sendDataListlocker) { sendDataListState = false; }
                if (sendDataQueue.Count > 0) { ProcessSendQueue(null); }
            }
            else
            {
                TcpWork work = (TcpWork)callSend;
                SendPacketCallback(work);
            }
        }

        //发送队列
        private void SendDataTimerCallBack()
        {
            // Takes one item, sends it, then calls itself, so it returns only once the queue is
            // empty.
            SendData sendDataOut = SendDataQueueDequeue(null);
            if (sendDataOut == null) { return; }
            // Each broadcast gets the next id in the 101 to 254 cycle.
            SendPacket sendPacket = new SendPacket((byte)GetSendID());
            sendPacket.SendData = sendDataOut;
            //分解数据包
            try { BreakUpSendPacket(sendPacket); }
            catch
            {
                //有可能为异常结束产生
                SysLog.WriteLog("SendDataTimerCallBack", "分解广播数据异常而抛弃");
                // A failed split drops this item and moves on to the next one.
                SendDataTimerCallBack(); return;
            }
            // Iterates the snapshot, so works registered during the loop are not reached. The
            // foreach casts each element to TcpWork.
            foreach (TcpWork work in SocketWorks)
            {
                //遇到空链接则结束本次广播
                if (work == null) { break; }
                // Works not yet ready, or already disposed, are skipped.
                if (work.IsStopping == false) { continue; }

                byte id = sendPacket.SendData.BroadcastType;

                // A work whose BroadcastType is 0xFF takes every broadcast. Otherwise its
                // remoteBroadcastType must equal the item's type, or broadcastBits must contain
                // that type. For example, with type 3, a work with remoteBroadcastType 1 and 3 in
                // broadcastBits receives it; one with empty broadcastBits does not.
                if (work.BroadcastType != 0XFF)
                {
                    if ((work.remoteBroadcastType != id) && (work.broadcastBits.Contains(id) == false))
                    {
                        continue;
                    }
                }
                // The same SendPacket object, with its Chunks, is handed to every matching work.
                work.ManagePriorityPacket(sendPacket, false);
            }
            SendDataTimerCallBack();
        }

        private void SendPacketCallback(TcpWork work)
        {
            // Sends only for a work that is connected and ready. The work's lock is held while
            // picking and transmitting.
            if (work.State != SocketState.Connect) { return; }
            if (work.IsStopping == false) { return; }

            lock (work)
            {
                SendPacket sendPacket = null;

                // A null result means no direct item is waiting. A pending packet from
                // ManagePriorityPacket is sent instead, or nothing.
                SendData sendData = work.ManageSendData(null, 3);
                if (sendData == null)
                {
                    sendPacket = work.ManagePriorityPacket(null, false);
                    if (sendPacket == null) { return; }
                    work.TransmitPacket(sendPacket);
                    return;
                }

                // Type 0x00 takes its packet from ManagePacket, and a null result drops this send
                // with SendFailure. Any other type gets a new packet with the next SendID.
                if (sendData.BroadcastType == 0x00)
                {
                    sendPacket = work.ManagePacket(0x00, 0);
                    if (sendPacket == null) { RaiseSendFailure(work, sendData); return; }
                }
                else
                {
                    sendPacket = new SendPacket((byte)GetSendID());
                }
                // SendBegin fires next, before the split. A split that then fails still leaves
                // SendBegin raised, and that path only calls SwapSendState(false), without
                // RaiseSendFailure.
                sendPacket.SendData = sendData;
                //激活发送开始事件
                OnSendBegin(work, sendPacket.SendData.SendID);
                //分解数据包
                try { BreakUpSendPacket(sendPacket); }
                catch
                {
                    //有可能为异常结束产生
                    SysLog.WriteLog("SendPacketCallback", "分解发送数据异常而抛弃");
                    work.SwapSendState(false); return;
                }

                // TransmitPacket runs while the work's lock is still held.
                work.TransmitPacket(sendPacket);
            }
        }

        //返回发送数据
        private SendData SendDataQueueDequeue(SendData value)
        {
            // Serves both directions under a lock on the queue. A null value dequeues and returns
            // the oldest item, or null when the queue is empty. A non-null value is enqueued and
            // returned.
            SendData sendData = null;
            lock (sendDataQueue)
            {
                if (value == null)
                {
                    //无数据则返回Null
                    if (sendDataQueue.Count == 0) { sendData = null; }
                    else { sendData = sendDataQueue.Dequeue(); }
                }
                else
                {
                    sendDataQueue.Enqueue(value);
                    sendData = value;
                }
            }
            return sendData;
        }

        //返回依次递增的SendID
        private int GetSendID()
        {
            // Ids cycle from 101 to 254. sendId starts at 100, so the first call returns 101, and
            // a call that would give 255 gives 101 instead. Every value fits in the byte the
            // callers cast to.
            int meSendId;
            lock (sendDataListlocker)
            {
                sendId++;
                if (sendId > 254) { sendId = 101; }
                meSendId = sendId;
            }
            return meSendId;
        }

        //将SendPacket的数据分割
        private void BreakUpSendPacket(SendPacket sendPacket)
        {
            // Each data chunk is laid out as follows. Bytes 0 and 1 are 0x40 0x2A, byte 2 is the
            // SPBuffer type, byte 3 the packet id and byte 4 the chunk index. Bytes 5 and 6 hold
            // the payload length as quotient and remainder by 255, followed by at most BufferSize
            // - HeaderLength payload bytes.
            byte[] buffer = null;
            int chunkCount = 0;
            int SendLength = 0;
            // The header chunk is eight bytes, one more than HeaderLength, and always goes first
            // in Chunks, even when Data is null. Byte 5 holds the chunk count cast to a byte.
            // Bytes 6 and 7 are PacketCodec.GetCrc16 of the payload.
            buffer = new byte[8];
            buffer[0] = 0x40;
            buffer[1] = 0x2A;
            buffer[2] = (byte)MessageType.HaveAxData;
            buffer[3] = sendPacket.Id;
            buffer[4] = sendPacket.SendData.Mark;

            if (sendPacket.SendData.Data != null)
            {
                // An empty array, unlike null, gives a count of 0 and the CRC of no bytes, so only
                // the header chunk is added.
                SendLength = sendPacket.SendData.Data.Length;
                // Chunk count: each chunk carries BufferSize - HeaderLength payload bytes, and the
                // quotient is rounded up. With the defaults, 10000 / 8185 = 1.22 gives 2 chunks and
                // 8185 bytes give 1.
                chunkCount = (int)Math.Ceiling((double)SendLength / (BufferSize - HeaderLength));
                byte[] crc = PacketCodec.GetCrc16(sendPacket.SendData.Data);
                buffer[6] = crc[0];
                buffer[7] = crc[1];
            }
            else
            {
                buffer[6] = 0x00;
                buffer[7] = 0x00;
            }
            buffer[5] = (byte)chunkCount;
            sendPacket.Chunks.Add(buffer);

            // Null data stops after the header chunk.
            if (sendPacket.SendData.Data == null) { return; }
            byte[] packet = null;
            for (int i = 0; i < chunkCount; i++)
            {
                if (i == chunkCount - 1)
                {
                    // Example with the defaults and 10000 bytes: i is 1, the payload is 10000 -
                    // 8185 = 1815 bytes and the array is 1822 bytes long. Byte 5 is 1815 / 255 = 7
                    // and byte 6 is 1815 % 255 = 30.
                    packet = new byte[SendLength - i * (BufferSize - HeaderLength) + HeaderLength];
                    Array.Copy(sendPacket.SendData.Data, i * (BufferSize - HeaderLength), packet, HeaderLength, SendLength - i * (BufferSize - HeaderLength));
                    packet[0] = 0x40;
                    packet[1] = 0x2A;
                    packet[2] = (byte)MessageType.SPBuffer;
                    packet[3] = sendPacket.Id;
                    packet[4] = (byte)i;
                    packet[5] = (byte)((packet.Length - HeaderLength) / 255);
                    packet[6] = (byte)((packet.Length - HeaderLength) % 255);
                }
                else
                {
                    // A full chunk is 8192 bytes carrying 8185 payload bytes, so byte 5 is 32 and
                    // byte 6 is 25.
                    packet = new byte[BufferSize];
                    Array.Copy(sendPacket.SendData.Data, i * (BufferSize - HeaderLength), packet, HeaderLength, BufferSize - HeaderLength);
                    packet[0] = 0x40;
                    packet[1] = 0x2A;
                    packet[2] = (byte)MessageType.SPBuffer;
                    packet[3] = sendPacket.Id;
                    packet[4] = (byte)i;
                    packet[5] = (byte)((packet.Length - HeaderLength) / 255);
                    packet[6] = (byte)((packet.Length - HeaderLength) % 255);
                }
                sendPacket.Chunks.Add(packet);
            }
        }

        /// <summary>
        /// Sets _QueueThreadIsDispose, then works from one snapshot. A server queues DisposeWork
        /// for each work directly, without unregistering it. A client calls Close(false), which for
        /// a SocketWork sets AbnormalDisabled and unregisters the work through RegisterWork.
        /// </summary>
        public void Dispose()
        {
            //定义销毁异步回调
            _QueueThreadIsDispose = true;
            WorkBase[] socketWorks = SocketWorks;
            if (IsServer)
            {
                foreach (WorkBase work in socketWorks)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(work.DisposeWork));
                }
            }
            else
            {
                foreach (WorkBase work in socketWorks)
                {
                    work.Close(false);
                }
            }
            socketWorks = null;
        }

        #region 事件
        //连接改变
        public event ConnectChangedEventHandler ConnectChanged
        {
            add
            {
                // Lock-free subscribe: read the current delegate, build the combined one, and
                // store it with CompareExchange only if the field still holds what was read.
                // Otherwise the loop retries with the newer value, so a concurrent add or remove
                // is not lost. Every accessor below uses this loop.
                ConnectChangedEventHandler handler = connectChanged;
                ConnectChangedEventHandler comparand;
                do
                {
                    comparand = handler;
                    ConnectChangedEventHandler combined = (ConnectChangedEventHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref connectChanged, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                // Removal uses the same retry loop with Delegate.Remove. Removing a handler that
                // is not subscribed leaves the list unchanged.
                ConnectChangedEventHandler handler = connectChanged;
                ConnectChangedEventHandler comparand;
                do
                {
                    comparand = handler;
                    ConnectChangedEventHandler remaining = (ConnectChangedEventHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref connectChanged, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        internal void RaiseConnectChanged(WorkBase work, SocketState state)
        {
            // The work's own handlers run first, synchronously on the calling thread. The owner's
            // handler is captured now and called later on the thread pool, so separate events can
            // reach it out of order.
            work.RaiseConnectChanged(state);
            ConnectChangedEventHandler handler = connectChanged;
            if (handler == null) { return; }
            //处于异步回调
            ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                object[] objs = (object[])obj;
                handler((WorkBase)objs[0], (SocketState)objs[1]);
            }, new object[] { work, state });
        }

        //重新连接
        public event ReconnectedEventHandler Reconnected
        {
            add
            {
                ReconnectedEventHandler handler = reconnected;
                ReconnectedEventHandler comparand;
                do
                {
                    comparand = handler;
                    ReconnectedEventHandler combined = (ReconnectedEventHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref reconnected, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                ReconnectedEventHandler handler = reconnected;
                ReconnectedEventHandler comparand;
                do
                {
                    comparand = handler;
                    ReconnectedEventHandler remaining = (ReconnectedEventHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref reconnected, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        internal void RaiseReconnected(WorkBase work)
        {
            ReconnectedEventHandler handler = reconnected;
            // The handler is captured before queueing. The callback casts the work to TcpWork.
            if (handler == null) { return; }
            //处于异步回调
            ThreadPool.QueueUserWorkItem(delegate(Object obj) { handler((TcpWork)obj); }, work);
        }

        //发送开始
        public event SendBeginEventHandler SendBegin
        {
            add
            {
                SendBeginEventHandler handler = sendBegin;
                SendBeginEventHandler comparand;
                do
                {
                    comparand = handler;
                    SendBeginEventHandler combined = (SendBeginEventHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref sendBegin, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                SendBeginEventHandler handler = sendBegin;
                SendBeginEventHandler comparand;
                do
                {
                    comparand = handler;
                    SendBeginEventHandler remaining = (SendBeginEventHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref sendBegin, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        /// <summary>
        /// SendPacketCallback calls this before the packet is split. The id is passed to the
        /// handler through ToString.
        /// </summary>
        protected void OnSendBegin(WorkBase workBase, string sendID)
        {
            SendBeginEventHandler handler = sendBegin;
            if (handler == null) { return; }
            //处于异步回调
            ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                object[] objs = (object[])obj;
                handler((TcpWork)objs[0], objs[1].ToString());
            }, new object[] { workBase, sendID });
        }

        //发送完成
        public event SendOverEventHandler SendOver
        {
            add
            {
                SendOverEventHandler handler = sendOver;
                SendOverEventHandler comparand;
                do
                {
                    comparand = handler;
                    SendOverEventHandler combined = (SendOverEventHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref sendOver, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                SendOverEventHandler handler = sendOver;
                SendOverEventHandler comparand;
                do
                {
                    comparand = handler;
                    SendOverEventHandler remaining = (SendOverEventHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref sendOver, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        internal void RaiseSendOver(WorkBase work, string sendId)
        {
            SendOverEventHandler handler = sendOver;
            if (handler == null) { return; }
            //处于异步回调
            ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                object[] objs = (object[])obj;
                handler((TcpWork)objs[0], objs[1].ToString());
            }, new object[] { work, sendId });
        }

        //发送失败
        public event SendFailureEventHandler SendFailure
        {
            add
            {
                SendFailureEventHandler handler = sendFailure;
                SendFailureEventHandler comparand;
                do
                {
                    comparand = handler;
                    SendFailureEventHandler combined = (SendFailureEventHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref sendFailure, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                SendFailureEventHandler handler = sendFailure;
                SendFailureEventHandler comparand;
                do
                {
                    comparand = handler;
                    SendFailureEventHandler remaining = (SendFailureEventHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref sendFailure, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        /// <summary>
        /// SendPacketCallback calls this when ManagePacket yields no packet for a type 0x00 item.
        /// </summary>
        internal void RaiseSendFailure(WorkBase work, SendData sendData)
        {
            SendFailureEventHandler handler = sendFailure;
            if (handler == null) { return; }
            //处于异步回调
            ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                object[] objs = (object[])obj;
                handler((TcpWork)objs[0], (SendData)objs[1]);
            }, new object[] { work, sendData });
        }

        //接收数据
        public event ReceiveEventHandler Receiveed
        {
            add
            {
                ReceiveEventHandler handler = receiveed;
                ReceiveEventHandler comparand;
                do
                {
                    comparand = handler;
                    ReceiveEventHandler combined = (ReceiveEventHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref receiveed, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                ReceiveEventHandler handler = receiveed;
                ReceiveEventHandler comparand;
                do
                {
                    comparand = handler;
                    ReceiveEventHandler remaining = (ReceiveEventHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref receiveed, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        internal void RaiseReceive(WorkBase work, ReceiveData receiveData)
        {
            //等待链接就绪，重试30次都不成功就放弃
            int retry = 0;
            // Waits for IsStopping in 100 ms steps. After 30 sleeps, about 3 s, the data is
            // dropped and no event is raised at all.
            while (!work.IsStopping)
            {
                retry++;
                if (retry > 30) { return; }
                Thread.Sleep(100);
            }
            // The work's own handlers run synchronously. The owner's handler is read again inside
            // the callback, so one removed in between is not called.
            work.RaiseReceive(receiveData);
            if (receiveed == null) { return; }
            //处于异步回调
            ThreadPool.QueueUserWorkItem(delegate(object objs)
            {
                ReceiveEventHandler handler = receiveed;
                if (handler == null) { return; }
                object[] obj = (object[])objs;
                handler((WorkBase)obj[0], (ReceiveData)obj[1]);
            }, new object[] { work, receiveData });
        }

        //接收PingPack后
        public event PingBackEventHandler PingBack
        {
            add
            {
                PingBackEventHandler handler = pingBack;
                PingBackEventHandler comparand;
                do
                {
                    comparand = handler;
                    PingBackEventHandler combined = (PingBackEventHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref pingBack, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                PingBackEventHandler handler = pingBack;
                PingBackEventHandler comparand;
                do
                {
                    comparand = handler;
                    PingBackEventHandler remaining = (PingBackEventHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref pingBack, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        protected void OnPingBack(WorkBase workBase, double totalSeconds)
        {
            PingBackEventHandler handler = pingBack;
            if (handler == null) { return; }
            //处于异步回调
            ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                object[] objs = (object[])obj;
                // The double is boxed into the state array and unboxed here.
                handler((TcpWork)objs[0], (double)objs[1]);
            }, new object[] { workBase, totalSeconds });
        }

        //网络慢时触发
        public event SlowEventHandler NetSlow
        {
            add
            {
                SlowEventHandler handler = netSlow;
                SlowEventHandler comparand;
                do
                {
                    comparand = handler;
                    SlowEventHandler combined = (SlowEventHandler)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref netSlow, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                SlowEventHandler handler = netSlow;
                SlowEventHandler comparand;
                do
                {
                    comparand = handler;
                    SlowEventHandler remaining = (SlowEventHandler)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref netSlow, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        internal void RaiseNetSlow(WorkBase work)
        {
            SlowEventHandler handler = netSlow;
            if (handler == null) { return; }
            //处于异步回调
            ThreadPool.QueueUserWorkItem(delegate(Object obj) { handler((TcpWork)obj); }, work);
        }

        //广播类型改变
        public event BroadcastTypeChangedEventHandle BroadcastTypeChanged
        {
            add
            {
                BroadcastTypeChangedEventHandle handler = broadcastTypeChanged;
                BroadcastTypeChangedEventHandle comparand;
                do
                {
                    comparand = handler;
                    BroadcastTypeChangedEventHandle combined = (BroadcastTypeChangedEventHandle)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange(ref broadcastTypeChanged, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                BroadcastTypeChangedEventHandle handler = broadcastTypeChanged;
                BroadcastTypeChangedEventHandle comparand;
                do
                {
                    comparand = handler;
                    BroadcastTypeChangedEventHandle remaining = (BroadcastTypeChangedEventHandle)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange(ref broadcastTypeChanged, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        internal void RaiseBroadcastTypeChanged(WorkBase work, byte boradcastType)
        {
            BroadcastTypeChangedEventHandle handler = broadcastTypeChanged;
            if (handler == null) { return; }
            // Unlike the other raisers, this calls the handler synchronously on the caller's
            // thread.
            handler(work, boradcastType);
        }
        #endregion
    }

    /// <summary>
    /// 返回数据模型
    /// </summary>
    public class ReceiveData
    {
        //分配的数据类型
        private byte mark;
        public byte Mark
        {
            get
            {
                return mark;
            }
        }
        /// <summary>
        /// Mark stays 0 unless this is called. SocketWork.OnReceiveCallBack does not call it.
        /// </summary>
        internal void SetMark(byte mark) { this.mark = mark; }

        //收到的数据
        private byte[] data;
        public byte[] Data
        {
            get { return data; }
        }

        /// <summary>
        /// Stores the reference the caller passes.
        /// </summary>
        internal void SetData(byte[] data) { this.data = data; }
    }

    //发送数据模型
    public class SendData
    {
        //广播类型
        internal byte BroadcastType;

        private string remoteEndPoint;
        //发送到制定终端
        public string RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }
        internal void SetRemoteEndPoint(string remoteEndPoint) { this.remoteEndPoint = remoteEndPoint; }

        private string sendID;
        //发送ID
        public string SendID
        {
            get { return sendID; }
        }
        private void SetSendID(string value)
        {
            sendID = value;
        }

        private byte mark;
        //用户自定义标志
        public byte Mark
        {
            get { return mark; }
        }
        internal void SetMark(byte value) { mark = value; }

        private byte[] data;
        //发送数据
        public byte[] Data
        {
            get { return data; }
        }

        internal void SetData(byte[] value) { data = value; }

        /// <summary>
        /// The id can be set only through this constructor, and BroadcastPacket passes an empty
        /// one. BroadcastType is matched against each work's settings in SendDataTimerCallBack, and
        /// 0x00 selects the ManagePacket path in SendPacketCallback.
        /// </summary>
        public SendData(string id, byte mark, byte[] data, byte boradcastType)
        {
            SetSendID(id);
            SetMark(mark);
            SetData(data);
            BroadcastType = boradcastType;
        }

    }

    /// <summary>
    /// Holds one split SendData. Id comes from GetSendID or ManagePacket, Chunks is filled by
    /// BreakUpSendPacket with the header chunk first, and CreatedAt is the local time at
    /// construction.
    /// </summary>
    public class SendPacket
    {
        //发包时间
        internal DateTime CreatedAt;
        //发送编号
        internal byte Id;
        //拆分的发送数据
        internal List<byte[]> Chunks;

        private byte mark;
        public byte Mark
        {
            get { return mark; }
        }
        /// <summary>
        /// BreakUpSendPacket writes SendData.Mark into the header, not this value.
        /// </summary>
        internal void SetMark(byte value) { mark = value; }

        private SendData sendData;
        //发送数据
        public SendData SendData
        {
            get
            {
                return sendData;
            }
            set
            {
                sendData = value;
            }
        }

        internal SendPacket(byte sendId)
        {
            this.Id = sendId;
            this.Chunks = new List<byte[]>();
            CreatedAt = DateTime.Now;
        }
    }
}
