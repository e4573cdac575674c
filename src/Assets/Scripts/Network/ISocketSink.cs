namespace NorsaVia.Network
{
    /// <summary>
    /// Where SocketHub hands what its sockets say, on the thread that pumps it.
    /// </summary>
    public interface ISocketSink
    {
        void SocketOpen(int slot);
        void SocketMessage(string text);
        void SocketClosed(int slot);
        void SocketReplaced();
    }
}
