using System;

namespace NorsaVia.Network
{
    /// <summary>
    /// One live socket as SocketHub drives it: started with its URL and three callbacks
    /// (opened, a text frame, closed with its close code), then sent to and closed.
    /// </summary>
    public interface IWsConnection
    {
        bool IsOpen { get; }
        void Start(string url, Action opened, Action<string> text, Action<int> closed);
        bool Send(string text);
        void Close();
    }
}
