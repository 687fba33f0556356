/*
 * Supplies both ends of the TcpWork packet protocol. The server side plugs TcpWork into
 * SocketServer's accept path through CreateWork. The client side builds a TcpWork over the
 * endpoint list and starts it with ConnectTo(0) before returning it to the caller.
 */
using System.Net;
using System.Net.Sockets;

namespace Ax.Net
{
    /// <summary>
    /// 分包协议(TcpWork)的接受端
    /// </summary>
    public class TcpWorkServer : SocketServer
    {
        internal override WorkBase CreateWork(Socket socket)
        {
            return new TcpWork(this, socket);
        }

        //连接在收到对方的SetBroadcastType握手后才激活(TcpWork.PacketHandle)
        internal override void OnAccepted(WorkBase work)
        {
        }
    }

    /// <summary>
    /// 分包协议(TcpWork)的连接端
    /// </summary>
    public class TcpWorkClient : NetBase
    {
        /// <summary>
        /// 与服务器端建立连接
        /// </summary>
        /// <param name="serverList">IPEndPoint(IP+端口)列表</param>
        /// <param name="broadcastType">接收的广播类型{1，2，4，8。。。}可叠加，0xFF接收全部</param>
        public TcpWork Connect(IPEndPoint[] serverList, byte broadcastType = 0xFF)
        {
            TcpWork work = new TcpWork(this, serverList, broadcastType);
            work.ConnectTo(0);
            return work;
        }
    }
}
