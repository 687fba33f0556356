/*
 * Declares five callbacks with at most one argument: none, a WorkBase, a tag byte, received data,
 * or a SocketState.
 */
namespace Ax.Net
{
    public delegate void DisableAddressChangedEventHandler();

    public delegate void SlowEventHandler(WorkBase workBase);

    public delegate void CloseMessageEventHandler(byte tag);

    public delegate void WorkReceiveEventHandler(ReceiveData receiveData);

    public delegate void WorkConnectChangedEventHandler(SocketState state);
}
