/*
 * Cuts received bytes into frames, carries out protocol commands, joins multi-segment data, and
 * tracks outgoing packets and queued send jobs for one connection. Received bytes pile up in
 * receiveCache. PacketAddressing removes each complete frame from its front and passes it to
 * PacketHandle. For data, PacketHandle stores a CacheEntry keyed by a one-byte transfer flag until
 * SPBuffer segments fill its slots; AssemblePacket then checks a CRC16 and raises the receive
 * event. On the send side, ManagePacket hands out packet ids from 0 to 100 and ManageSendData
 * keeps the list of SendData jobs; both toggle the shared send state through SwapSendState.
 */
using System;
using System.Collections.Generic;
using Ax.Tools;

namespace Ax.Net
{
    public partial class TcpWork
    {
        /// <summary>
        /// Single locked entry point for the table of partial incoming transfers, chosen by flag. 0
        /// stores value under key and returns it. 1 resets value and removes it under value.Flags;
        /// key is not used there. 2 returns the entry for key, or null. 3 clears the table. Every
        /// mode returns null without touching the table when State is not Connect, so nothing is
        /// stored or fetched once the connection has dropped.
        /// </summary>
        private CacheEntry ManageReceiveEntry(byte key, CacheEntry value, int flag)
        {
            lock (receiveBufDict)
            {
                if (receiveBufDict == null) return null;
                if (State != SocketState.Connect)
                {
                    return null;
                }
                switch (flag)
                {
                    case 0:
                        receiveBufDict[key] = value; return value;
                    case 1:
                        value.Reset();
                        receiveBufDict.Remove(value.Flags);
                        return null;
                    case 2:
                        if (!receiveBufDict.ContainsKey(key)) return null;
                        return receiveBufDict[key];
                    case 3:
                        receiveBufDict.Clear();
                        return null;
                    default:
                        return null;
                }
            }
        }

        #region 组包

        /// <summary>
        ///     创建当前服务器的广播类型
        /// </summary>
        private void CreateBroadcastType()
        {
            // Rebuilds broadcastBits from the set bits of BroadcastType, lowest first. For 13
            // (binary 1101) the loop adds 1, skips bit 1, then adds 4 and 8; for 0xff it adds 1
            // through 128.
            broadcastBits.Clear();
            int bit = 0;
            int temp = BroadcastType;
            while (temp > 0)
            {
                // temp % 2 is 0 or 1, so n is either 0 or 2 to the power of the current bit.
                int n = (int)(temp % 2 * Math.Pow(2.0, bit++));
                if (n != 0) broadcastBits.Add((Byte)n);
                temp = temp / 2;
            }
        }

        #endregion

        #region 解包

        /// <summary>
        ///     地址解包
        /// </summary>
        /// <returns></returns>
        private bool PacketAddressing()
        {
            // At least three bytes are needed to read the two header bytes and the command byte.
            // Returning true means wait for more data; false means stop processing this
            // connection.
            while (receiveCache.Count > 2)
            {
                if (State != SocketState.Connect)
                {
                    return false;
                }
                //验证包头
                if (receiveCache[0] != 0x40 || receiveCache[1] != 0x2A)
                {
                    // A frame that does not start with 0x40 0x2A leaves no way to find the next
                    // frame boundary. The whole cache is therefore dropped, and a server also
                    // closes the link with SocketColseHandle(1).
                    SysLog.WriteLog("Work", "bufferprotocol error");
                    receiveCache.Clear();
                    if (Owner.IsServer)
                    {
                        IsStopping = false;
                        SocketColseHandle(1);
                    }
                    return false;
                }
                //长度
                var cmd = (MessageType)receiveCache[2];
                // Frame length depends on the command: HaveAxData frames are always 8 bytes,
                // SPBuffer frames carry their size in bytes 5 and 6, and every other command is
                // the 4-byte frame that BuildCommand produces.
                int totalLength;
                switch (cmd)
                {
                    case MessageType.HaveAxData:
                        totalLength = 8;
                        break;
                    case MessageType.SPBuffer:
                        {
                            if (receiveCache.Count < 7) return true;   //<7 wait more receive
                            byte quotient = receiveCache[5];
                            byte remainder = receiveCache[6];
                            // The length is built as quotient * 0xff + remainder, not * 256, and
                            // HeaderLength is added as the header size; e.g. 1, 2 with a
                            // header of 7 gives 264 bytes.
                            totalLength = quotient * 0xff + remainder + Owner.HeaderLength;
                        }
                        break;
                    default:
                        totalLength = 0x4;
                        break;
                }

                if (receiveCache.Count < totalLength) return true;       //<totalLength wait more receive
                // Copying the frame and then removing only its bytes leaves any following partial
                // frame at index 0 for the next pass.
                var packetBytes = new byte[totalLength];
                receiveCache.CopyTo(0, packetBytes, 0, packetBytes.Length);
                receiveCache.RemoveRange(0, totalLength);
                // When the handler asks to stop, any bytes still cached are left unparsed and
                // false goes back to OnReceiveCallBack.
                if (!PacketHandle(cmd, packetBytes)) return false;
            }
            return true;
        }

        /// <summary>
        /// Acts on one complete frame; byte 3 is the command's data byte. It returns false only
        /// when the connection was closed by the user or a SetDtuCommand arrives, so
        /// PacketAddressing keeps parsing after every other command.
        /// </summary>
        private bool PacketHandle(MessageType type, byte[] buffer)
        {
            if (IsClosedByUser) return false;
            switch (type)
            {
                case MessageType.SetBroadcastType:
                    // SetBroadcastType is the connect handshake. The server records the client's
                    // value, rebuilds broadcastBits, echoes its own type back and sets IsStopping
                    // so data sends are accepted. The client finishes connecting when the echo
                    // arrives.
                    if (Owner.IsServer)
                    {
                        // Only the text before the first colon of RemoteEndPoint is passed to the
                        // owner's address check.
                        string[] ip = RemoteEndPoint.Split(':');    //仅服务端设置广播值当判断依据
                        Owner.IsAddressAllowed(ip[0], true);
                        ApplyBroadcastType(buffer[3]);
                        CreateBroadcastType();
                        //应答握手，客户端收到后才完成连接
                        SendCommand(MessageType.SetBroadcastType, BroadcastType);
                        IsStopping = true;
                        Owner.RaiseConnectChanged(this, State);
                    }else
                    {
                        IsStopping = true;
                        // A handshake after an earlier successful one is reported as a
                        // reconnection; the first one sets HasConnected and raises the
                        // connect-changed event instead.
                        if(HasConnected)
                        Owner.RaiseReconnected(this);
                        else
                        {
                            HasConnected = true;
                            Owner.RaiseConnectChanged(this, State);
                        }
                    }
                    break;
                case MessageType.GetBroadcastType:
                    // Byte 3 is the peer's broadcast type, which is stored and announced; this
                    // side's own BroadcastType stays unchanged.
                    remoteBroadcastType = buffer[3];
                    Owner.RaiseBroadcastTypeChanged(this, remoteBroadcastType);
                    break;
                case MessageType.SlowWarning:
                    Owner.RaiseNetSlow(this);
                    break;
                case MessageType.SetDtuCommand:
                    // SetDtuCommand means the peer is closing. IsClosedByUser is set first so
                    // later frames and sends are refused. The server then closes with code 2; the
                    // client raises CloseMessage with the peer's tag byte and closes with code 1.
                    IsClosedByUser = true;
                    if (Owner.IsServer)
                    {
                        SocketColseHandle(2);
                    }
                    else
                    {
                        eventCloseMessage(buffer[3]);
                        //服务端已关闭链接，客户端随之关闭
                        SocketColseHandle(1);
                    }
                    return false;
                case MessageType.SendHeart:
                    break;
                case MessageType.HaveAxData:
                    // HaveAxData announces a transfer: byte 3 is the transfer flag, byte 4 the
                    // kind mark, byte 5 the segment count, and bytes 6 and 7 the expected CRC16 of
                    // the joined payload.
                    var info = new CacheEntry()
                    {
                        Flags = buffer[3],
                        Kind = buffer[4]
                    };
                    int segmentCount = buffer[5];
                    // A segment count of zero means a message with only a mark and no payload, so
                    // it is delivered at once and never stored.
                    if (segmentCount > 0)
                    {
                        info.Segments = new List<byte>[segmentCount];
                        info.Payload[0] = buffer[6];
                        info.Payload[1] = buffer[7];
                    }
                    else
                    {
                        // Only flags below 101 are acknowledged with ReceiveComplete; higher flags
                        // get no reply.
                        if (info.Flags < 101) SendCommand(MessageType.ReceiveComplete, info.Flags);
                        var packet = new ReceiveData();
                        packet.SetMark(info.Kind);
                        Owner.RaiseReceive(this, packet);
                        //completed
                        break;
                    }
                    info.Timestamp = DateTime.Now;
                    // Storing under the flag lets later SPBuffer segments find this entry. A new
                    // announcement with the same flag replaces the older entry.
                    ManageReceiveEntry(info.Flags, info, 0);
                    break;
                case MessageType.SPBuffer:
                    // Byte 3 names the transfer flag and byte 4 the segment index; segments for a
                    // flag with no stored entry are dropped.
                    var entry = ManageReceiveEntry(buffer[3], null, 2);
                    if (entry == null) break;
                    entry.Timestamp = DateTime.Now;
                    var data = new List<byte>(buffer);
                    // The header of HeaderLength bytes is stripped, leaving only the payload
                    // of this segment.
                    for (int i = 0; i < Owner.HeaderLength; i++) data.RemoveAt(0);
                    int segmentIndex = buffer[4];
                    // An index past the announced count, or an entry with no segment slots, is
                    // ignored rather than throwing; a repeated index overwrites the earlier
                    // segment.
                    if (entry.Segments == null || segmentIndex >= entry.Segments.Length) break;
                    entry.Segments[segmentIndex] = data;
                    // Assembly is tried after every segment and simply returns while any slot is
                    // still empty.
                    AssemblePacket(entry);
                    break;
                case MessageType.ReceiveComplete:
                    // The peer's acknowledgement removes the packet from sendPacketMap and reports
                    // its SendID as sent; an unknown id is ignored.
                    var sent = ManagePacket(buffer[3], 1);
                    if (sent == null) break;
                    Owner.RaiseSendOver(this, sent.SendData.SendID);
                    break;
                case MessageType.SendAbnormal:
                    // The peer's CRC check failed, so the packet is looked up without being
                    // removed and its chunks are queued again.
                    var resend = ManagePacket(buffer[3], 2);
                    if (resend == null) break;
                    TransmitPacket(resend);
                    break;
                default:
                    break;
            }
            return true;
        }

        /// <param name="entry"></param>
        private void AssemblePacket(CacheEntry entry)
        {
            // One missing segment leaves the entry in the table so later segments can complete it.
            foreach (var list in entry.Segments)
            {
                if (list == null) return;
            }
            // Segments are joined in index order; for example, segments of 3, 2 and 4 bytes give a
            // 9-byte payload.
            var totalList = new List<byte>();
            foreach (var list in entry.Segments)
            {
                totalList.AddRange(list);
            }
            var bytes = totalList.ToArray();
            var testcrc16 = PacketCodec.GetCrc16(bytes);
            totalList = null;
            // The CRC16 of the joined bytes must equal the two bytes announced in HaveAxData. On a
            // match the payload is delivered and acknowledged; otherwise a SendAbnormal asks the
            // peer to resend.
            if (testcrc16[0] == entry.Payload[0] && testcrc16[1] == entry.Payload[1])
            {
                //totlaComplet
                if (entry.Flags < 101) SendCommand(MessageType.ReceiveComplete, entry.Flags);
                var packet = new ReceiveData();
                packet.SetData(bytes);
                packet.SetMark(entry.Kind);
                Owner.RaiseReceive(this, packet);
            }
            else
            {
                //socket resent
                if (entry.Flags < 101) SendCommand(MessageType.SendAbnormal, entry.Flags);
            }
            // The entry is reset and removed whether or not the check passed, so segments arriving
            // later under this flag are dropped until a new entry is stored.
            ManageReceiveEntry(entry.Flags, entry, 1);
        }

        #endregion

        #region SendPacket

        /// <summary>
        /// Returns the lowest free id from 0 to 100. When all 101 ids are taken, it frees every
        /// packet older than Owner.SendTimeout minutes and reuses the first of them; if none has
        /// expired, it raises the slow-network event and returns -1.
        /// </summary>
        private int GetNextPacketID()
        {
            lock (sendPacketMap)
            {
                for (int i = 0; i < 101; i++)
                {
                    if (!sendPacketMap.ContainsKey((byte)i))
                    {
                        return i;
                    }
                }
                var expiredIds = new List<Byte>();
                DateTime nowtime = DateTime.Now;
                foreach (var packet in sendPacketMap.Values)
                {
                    if (nowtime.Subtract(packet.CreatedAt).TotalMinutes > Owner.SendTimeout) expiredIds.Add(packet.Id);
                }
                if (expiredIds.Count > 0)
                {
                    foreach (var id in expiredIds)
                    {
                        sendPacketMap.Remove(id);
                    }
                    // Every expired id is removed, but only the first is returned; the rest stay
                    // free for later calls.
                    return expiredIds[0];
                }
                Owner.RaiseNetSlow(this);
                SysLog.WriteLog("Work", "Queue is busy");
                return -1;
            }
        }

        /// <summary>
        /// Locked access to sent packets, chosen by flag. 0 allocates a packet with a new id. 1
        /// removes and returns the packet for key. 2 returns it without removing it. 3 clears the
        /// map. Any other flag returns null.
        /// </summary>
        internal SendPacket ManagePacket(byte key, int flag)
        {
            lock (sendPacketMap)
            {
                switch (flag)
                {
                    case 0:
                        {
                            // When allocation fails because the link is down or all ids are busy,
                            // the send state is set back to false so the next queued job can start
                            // the send loop again.
                            if (State != SocketState.Connect)
                            {
                                SwapSendState(false);
                                return null;
                            }
                            // GetNextPacketID takes the same lock again, which Monitor allows on
                            // the thread that already holds it.
                            var packetId = GetNextPacketID();
                            if (packetId < 0)
                            {
                                SwapSendState(false);
                                return null;
                            }
                            var packet = new SendPacket((Byte)packetId);
                            sendPacketMap[packet.Id] = packet;
                            return packet;
                        }
                    case 1:
                        SendPacket acknowledged = null;
                        if (sendPacketMap.ContainsKey(key))
                        {
                            acknowledged = sendPacketMap[key];
                            sendPacketMap.Remove(key);
                        }
                        return acknowledged;
                    case 2:
                        if (!sendPacketMap.ContainsKey(key)) return null;
                        return sendPacketMap[key];
                    case 3:
                        sendPacketMap.Clear();
                        return null;
                    default:
                        return null;
                }
            }
        }

        #endregion

        #region SendData

        /// <summary>
        ///     添加任务队列
        /// </summary>
        internal SendData ManageSendData(SendData data, int flag)
        {
            // Flag 0 clears the job list, 1 appends data, 2 puts data at the front, and 3 removes
            // and returns the first job. Flags 1 and 2 return data only when the send state was
            // false before the swap, which tells the caller to start processing; otherwise they
            // return null because a running loop will take the job.
            lock (Datacache)
            {
                switch (flag)
                {
                    case 0:
                        Datacache.Clear();
                        SwapSendState(false);
                        break;
                    case 1:
                        bool addedWhileSending = SwapSendState(true);
                        Datacache.Add(data);
                        if (addedWhileSending) break;
                        return data;
                    case 2:
                        bool insertedWhileSending = SwapSendState(true);
                        Datacache.Insert(0, data);
                        if (insertedWhileSending) break;
                        return data;
                    case 3:
                        // Taking a job keeps the state true; an empty list sets it false, so the
                        // next added job is returned and starts the loop again.
                        if (Datacache.Count > 0)
                        {
                            var first = Datacache[0];
                            Datacache.RemoveAt(0);
                            SwapSendState(true);
                            return first;
                        }
                        SwapSendState(false);
                        break;
                    default: break;
                }
            }
            return null;
        }


        #endregion
    }
}
