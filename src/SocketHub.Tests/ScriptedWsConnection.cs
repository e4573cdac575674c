/*
 * Test doubles for SocketHub. ScriptedWsConnection stores the callbacks it is started with and
 * lets a test fire open, text and close events by hand. ScriptedWsFactory records every connection
 * the hub creates. RecordingSink logs sink calls as strings such as "open:1", "msg:..." or
 * "replaced". The simulated callbacks only enqueue work in the hub, so a test calls Pump before
 * checking Events.
 */
using System;
using System.Collections.Generic;

namespace NorsaVia.Network
{
    public sealed class ScriptedWsConnection : IWsConnection
    {
        public string Url;
        public readonly List<string> Sent = new List<string>();
        public bool Opened;
        public bool ClosedByHub;
        private Action opened;
        private Action<string> text;
        private Action<int> closed;

        public void Start(string url, Action o, Action<string> t, Action<int> c)
        {
            Url = url; opened = o; text = t; closed = c;
        }

        /// <summary>
        /// Open only after SimulateOpen and until the hub calls Close; SimulateClose also clears
        /// Opened.
        /// </summary>
        public bool IsOpen => Opened && !ClosedByHub;
        /// <summary>
        /// Every send is accepted and recorded, even when not open; the hub's Send checks IsOpen
        /// first.
        /// </summary>
        public bool Send(string s) { Sent.Add(s); return true; }
        public void Close() { ClosedByHub = true; }

        public void SimulateOpen()
        {
            Opened = true;
            opened();
        }

        public void SimulateText(string s) => text(s);

        public void SimulateClose(int code)
        {
            Opened = false;
            closed(code);
        }
    }

    public sealed class ScriptedWsFactory
    {
        public readonly List<ScriptedWsConnection> Made = new List<ScriptedWsConnection>();
        public Func<IWsConnection> Create =>
            () => { var c = new ScriptedWsConnection(); Made.Add(c); return c; };
    }

    public sealed class RecordingSink : ISocketSink
    {
        public readonly List<string> Events = new List<string>();
        public void SocketOpen(int slot) => Events.Add("open:" + slot);
        public void SocketMessage(string text) => Events.Add("msg:" + text);
        public void SocketClosed(int slot) => Events.Add("closed:" + slot);
        public void SocketReplaced() => Events.Add("replaced");
    }

    public static class SocketHubTestKit
    {
        /// <summary>
        /// Session defaults to null, so WithSession leaves URLs unchanged unless a test passes one.
        /// </summary>
        public static SocketHub Make(ScriptedWsFactory f, RecordingSink s, string session = null) =>
            new SocketHub(f.Create, s) { Session = session };
    }
}
