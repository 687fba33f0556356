/*
 * Declares callback signatures that socket work objects raise. Each passes the WorkBase that
 * raised it, together with received or failed data, a send ID, a new SocketState, a byte, or a
 * seconds value.
 */
using System.Net.Sockets;

namespace Ax.Net
{
    public delegate void ReceiveEventHandler(WorkBase workBase, ReceiveData receiveData);
    public delegate void SendBeginEventHandler(WorkBase workBase, string sendID);
    public delegate void SendFailureEventHandler(WorkBase workBase, SendData sendData);
    public delegate void SendOverEventHandler(WorkBase workBase, string sendID);
    public delegate void ConnectChangedEventHandler(WorkBase workBase, SocketState state);
    public delegate void ReconnectedEventHandler(WorkBase workBase);
    public delegate void BroadcastTypeChangedEventHandle(WorkBase workBase, byte t);
    public delegate void PingBackEventHandler(WorkBase workBase, double totalSeconds);

    /// <summary>
    /// The values have no explicit numbers, so they count from zero in declaration order, and
    /// reordering them changes any stored or compared number.
    /// </summary>
    public enum SocketState
    {
        Dispose,
        FirstConnect,
        Failure,
        Abnormal,
        Closeing,
        Connect,
        Connecting,
    }
}
