/*
 * Command bytes of the protocol: the control codes run from 0x01 to 0x07, while data headers and
 * data segments use 0xFB and 0xFC.
 */
namespace Ax.Net
{
    //协议命令字
    internal enum MessageType : byte
    {
        SetBroadcastType = 0x01,
        GetBroadcastType = 0x02,
        SlowWarning = 0x03,
        SetDtuCommand = 0x04,
        SendHeart = 0x05,
        ReceiveComplete = 0x06,
        SendAbnormal = 0x07,
        //数据包头
        HaveAxData = 0xFB,
        //数据分段
        SPBuffer = 0xFC,
    }
}
