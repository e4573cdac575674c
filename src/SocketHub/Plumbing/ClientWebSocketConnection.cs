/*
 * Implements IWsConnection over ClientWebSocket with two background tasks. One connects and then
 * receives; the other starts after the connect and drains a blocking outbox, sending each string
 * as one text message. Receive gathers fragments into a MemoryStream until end of message and
 * passes the decoded text on. When receiving ends for any reason, the closed callback gets the
 * close code unless Close was called on this side. Callbacks run on thread-pool threads, so a
 * consumer has to move them to its own thread, as SocketHub does by enqueueing. The outbox is
 * completed when the connection ends, so an instance serves only one Start.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorsaVia.Network
{
    public sealed class ClientWebSocketConnection : IWsConnection
    {
        private ClientWebSocket ws;
        private CancellationTokenSource cts;
        /// <summary>
        /// volatile because the receive task and Close write them while IsOpen and Send read them
        /// on other threads.
        /// </summary>
        private volatile bool open;
        private volatile bool closedByUs;
        private Task sendLoop;

        private readonly BlockingCollection<string> outbox = new BlockingCollection<string>();

        public bool IsOpen => open && ws != null && ws.State == WebSocketState.Open;

        public void Start(string url, Action opened, Action<string> text, Action<int> closed)
        {
            ws = new ClientWebSocket();
            // ClientWebSocket sends keep-alive frames at this interval while the connection is
            // idle.
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            cts = new CancellationTokenSource();
            var token = cts.Token;
            // Local copies let the background task keep using this socket and token whatever later
            // happens to the fields.
            var socket = ws;
            Task.Run(async () =>
            {
                // 1006, abnormal closure, is what is reported when the loop ends without a close
                // frame, for example on a failed connect or a dropped connection.
                var closeCode = 1006;
                try
                {
                    await socket.ConnectAsync(new Uri(url), token).ConfigureAwait(false);
                    open = true;
                    opened();
                    // The sender starts only after a successful connect; before then Send returns
                    // false because IsOpen is false.
                    sendLoop = Task.Run(() => SendLoop(socket, token));
                    var buffer = new byte[16 * 1024];
                    var whole = new System.IO.MemoryStream();
                    while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                    {
                        var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token)
                            .ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // 1005 is the standard code for a close frame that carries no status.
                            closeCode = result.CloseStatus.HasValue ? (int)result.CloseStatus.Value : 1005;
                            if (result.CloseStatus.HasValue &&
                                result.CloseStatus.Value == (WebSocketCloseStatus)SocketHub.ReplacedCloseCode)
                                closeCode = SocketHub.ReplacedCloseCode;
                            break;
                        }
                        whole.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            // Binary messages are read but dropped, as are texts that complete
                            // after Close was called here.
                            if (result.MessageType == WebSocketMessageType.Text && !closedByUs)
                                text(FrameJoiner.Decode(whole));
                            // SetLength(0) empties the stream for the next message while keeping
                            // its allocated buffer.
                            whole.SetLength(0);
                        }
                    }
                }
                catch (Exception) { }
                finally
                {
                    // Runs however the loop ended; a close from this side suppresses the callback.
                    // Completing the outbox ends the send loop and makes later Send calls return
                    // false.
                    open = false;
                    if (!closedByUs) closed(closeCode);
                    try { outbox.CompleteAdding(); } catch (Exception) { }
                    try { socket.Dispose(); } catch (Exception) { }
                }
            });
        }

        private async Task SendLoop(ClientWebSocket socket, CancellationToken token)
        {
            try
            {
                // Blocks a thread-pool thread waiting for items, and ends when the outbox is
                // completed and empty, the token is cancelled, or the socket leaves Open.
                foreach (var text in outbox.GetConsumingEnumerable(token))
                {
                    if (socket.State != WebSocketState.Open) break;
                    var bytes = Encoding.UTF8.GetBytes(text);
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception) { }
        }

        public bool Send(string text)
        {
            // Text is accepted only while open and is sent in order by SendLoop.
            if (!IsOpen || outbox.IsAddingCompleted) return false;
            try { outbox.Add(text); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns at once; the close handshake runs on a background task.
        /// </summary>
        public void Close()
        {
            // closedByUs is set first so the receive task neither delivers further text nor
            // reports closed for this close.
            closedByUs = true;
            open = false;
            var socket = ws;
            var source = cts;
            var sending = sendLoop;
            try { outbox.CompleteAdding(); } catch (Exception) { }
            Task.Run(async () =>
            {
                try
                {
                    // What was sent before the close (a leave, a last broadcast) goes out first.
                    if (sending != null) await Task.WhenAny(sending, Task.Delay(2000)).ConfigureAwait(false);
                    // Sends a normal close frame, waiting at most 2 s, then cancels the token and
                    // aborts the socket however that went.
                    if (socket != null && socket.State == WebSocketState.Open)
                    {
                        using (var abort = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", abort.Token)
                                .ConfigureAwait(false);
                    }
                }
                catch (Exception) { }
                try { source?.Cancel(); } catch (Exception) { }
                try { socket?.Abort(); } catch (Exception) { }
            });
        }
    }
}
