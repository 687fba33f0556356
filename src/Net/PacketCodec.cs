/*
 * Produces the two checksum bytes stored in packet headers. An empty array leaves the register at
 * its start value, so the result is 0xFF, 0xFF.
 */
namespace Ax.Net
{
    internal static class PacketCodec
    {
        //CRC16 (多项式0xA001，初值0xFFFF)，返回高字节在前的两个字节
        internal static byte[] GetCrc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 1) != 0) crc = (ushort)((crc >> 1) ^ 0xA001);
                    else crc >>= 1;
                }
            }
            return new byte[] { (byte)(crc >> 8), (byte)crc };
        }
    }
}
