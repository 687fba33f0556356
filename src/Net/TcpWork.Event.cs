/*
 * Raises CloseMessage with the close tag byte received from the peer, and does nothing when no
 * handler is attached.
 */
using System;

namespace Ax.Net
{
    public partial class TcpWork
    {
        #region Event CloseMessage

        /// <summary>
        ///     通信中断消息
        /// </summary>
        public event CloseMessageEventHandler CloseMessage;


        /// <summary>
        ///     关闭通讯事件
        /// </summary>
        private void eventCloseMessage(Byte type)
        {
            CloseMessageEventHandler handler = CloseMessage;
            if (handler == null) return;
            handler(type);
        }

        #endregion
    }
}
