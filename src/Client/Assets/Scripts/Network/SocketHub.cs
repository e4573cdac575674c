/*
 * Multiplexes websocket connections by integer slot and moves their callbacks onto the caller's
 * thread. Open starts a connection whose open, text and close callbacks only enqueue work, and
 * Pump runs that work and reports it to the ISocketSink. Each queued action checks that its
 * connection is still the one in its slot, so events from a connection closed or superseded by a
 * later Open are dropped. A "replaced" message or close code 4001 from any connection, current or
 * not, closes every slot and tells the sink.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NorsaVia.Network
{
    public sealed class SocketHub
    {
        private readonly Dictionary<int, IWsConnection> slots = new Dictionary<int, IWsConnection>();
        private readonly Func<IWsConnection> factory;
        private readonly ISocketSink sink;
        /// <summary>
        /// Connection threads enqueue here while Pump dequeues, which ConcurrentQueue allows
        /// without locking.
        /// </summary>
        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();

        /// <summary>
        /// Added as s=... to live URLs on each Open; changing it affects only connections opened
        /// afterwards.
        /// </summary>
        public string Session { get; set; }

        public const int ReplacedCloseCode = 4001;
        public const string ReplacedPrefix = "{\"t\":\"replaced\"";

        public SocketHub(Func<IWsConnection> factory, ISocketSink sink)
        {
            this.factory = factory;
            this.sink = sink;
        }

        public static string WithSession(string url, string session)
        {
            if (string.IsNullOrEmpty(session) || url == null) return url;
            if (url.IndexOf("/live/", StringComparison.Ordinal) < 0) return url;
            return url + (url.IndexOf('?') < 0 ? "?" : "&") + "s=" + session;
        }

        public void Open(int slot, string url)
        {
            // Closing first nulls the slot before the new connection is stored, so late callbacks
            // from the old connection fail the Current check.
            Close(slot);
            var conn = factory();
            slots[slot] = conn;
            conn.Start(WithSession(url, Session),
                () => inbox.Enqueue(() => { if (Current(slot, conn)) sink.SocketOpen(slot); }),
                text => inbox.Enqueue(() => OnText(slot, conn, text)),
                code => inbox.Enqueue(() => OnClosed(slot, conn, code)));
        }

        public int Send(int slot, string text)
        {
            // Returns 1 when the connection accepted the text, 0 when the slot is empty or closed
            // or the connection refused it.
            if (!slots.TryGetValue(slot, out var conn) || conn == null || !conn.IsOpen) return 0;
            return conn.Send(text) ? 1 : 0;
        }

        public void Close(int slot)
        {
            if (!slots.TryGetValue(slot, out var conn) || conn == null) return;
            // The slot keeps a null value instead of being removed, so Current fails for the old
            // connection and Send and IsOpen report nothing open. Exceptions from the connection's
            // Close are swallowed.
            slots[slot] = null;
            try { conn.Close(); } catch (Exception) { }
        }

        public void CloseAll()
        {
            // Close writes into the dictionary, so the keys are copied before looping.
            foreach (var slot in new List<int>(slots.Keys)) Close(slot);
        }

        public bool IsOpen(int slot) =>
            slots.TryGetValue(slot, out var conn) && conn != null && conn.IsOpen;

        /// <summary>
        /// Runs queued callbacks on the calling thread and returns how many ran, 0 when nothing
        /// arrived; actions queued during the loop run in the same call.
        /// </summary>
        public int Pump()
        {
            var count = 0;
            while (inbox.TryDequeue(out var action))
            {
                action();
                count++;
            }
            return count;
        }

        private bool Current(int slot, IWsConnection conn) =>
            slots.TryGetValue(slot, out var c) && ReferenceEquals(c, conn);

        private void OnText(int slot, IWsConnection conn, string text)
        {
            if (text == null) return;
            // The replaced check comes before Current, so even a stale connection can trigger it.
            if (text.StartsWith(ReplacedPrefix, StringComparison.Ordinal)) { Replaced(); return; }
            if (!Current(slot, conn)) return;
            sink.SocketMessage(text);
        }

        private void OnClosed(int slot, IWsConnection conn, int code)
        {
            if (code == ReplacedCloseCode) { Replaced(); return; }
            if (!Current(slot, conn)) return;
            // Only the current connection's close clears its slot and reaches the sink.
            slots[slot] = null;
            sink.SocketClosed(slot);
        }

        private void Replaced()
        {
            CloseAll();
            sink.SocketReplaced();
        }
    }
}
