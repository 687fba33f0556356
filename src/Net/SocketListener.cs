/*
 * Wraps one listening TCP socket for a fixed endpoint. Each call to Start makes a fresh socket,
 * binds it and listens, and on failure logs the error and closes that socket. GetSocket hands out
 * whichever socket Start made last.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Ax.Tools;

namespace Ax.Net
{
    //监听套接字
    internal class SocketListener
    {
        private IPEndPoint endPoint;
        private Socket socket;

        internal SocketListener(IPEndPoint endPoint)
        {
            this.endPoint = endPoint;
        }

        //每次都创建新的Socket进行绑定和监听，失败返回false
        internal bool Start(int backlog)
        {
            socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Bind(endPoint);
                socket.Listen(backlog);
                return true;
            }
            catch (Exception ex)
            {
                SysLog.WriteLog("SocketListener", endPoint + " " + ex.Message);
                socket.Close();
                return false;
            }
        }

        /// <summary>
        /// After a failed Start this returns the closed socket rather than null.
        /// </summary>
        internal Socket GetSocket()
        {
            return socket;
        }
    }
}
