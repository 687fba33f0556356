/*
 * Holds the reassembly state of one incoming packet. Reset drops the segments and CRC bytes but
 * leaves Flags, Kind and Timestamp as they were.
 */
using System;
using System.Collections.Generic;

namespace Ax.Net
{
    //接收中的数据包
    internal class CacheEntry
    {
        //包编号
        internal byte Flags;
        //用户标志
        internal byte Kind;
        //各分段数据
        internal List<byte>[] Segments;
        //包头中的CRC16
        internal byte[] Payload = new byte[2];
        //最后接收时间
        internal DateTime Timestamp;

        //释放分段，保留Flags以便按Flags移除
        internal void Reset()
        {
            Segments = null;
            Payload = new byte[2];
        }
    }
}
