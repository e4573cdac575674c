/*
 * Tests SocketHub's slot-numbered connections using scripted sockets from ScriptedWsFactory and a
 * RecordingSink that writes each event as a string. The sockets raise open, text and close
 * themselves; the sink receives them through Pump, which reports how many it handed over. The
 * tests cover message flow on one slot, a slot reopened while its old socket still talks, a
 * replaced session closing every slot, and where the session key is added to a URL.
 */
using NorsaVia.Network;
using Xunit;

namespace NorsaVia.Tests
{
    public class SocketHubTests
    {
        [Fact]
        public void OpenMessageAndCloseReachTheSink()
        {
            var factory = new ScriptedWsFactory();
            var sink = new RecordingSink();
            var hub = SocketHubTestKit.Make(factory, sink);
            hub.Open(1, "ws://127.0.0.1/live/room/7");
            var conn = factory.Made[0];
            conn.SimulateOpen();
            conn.SimulateText("{\"t\":\"chat\"}");
            // The text is sent while the socket is open; Send returns 1 and the text appears in
            // conn.Sent.
            Assert.Equal(1, hub.Send(1, "hi"));
            conn.SimulateClose(1000);
            // One open, one message and one close: Pump delivers all three, in the order they were
            // raised.
            Assert.Equal(3, hub.Pump());
            Assert.Equal(new[] { "open:1", "msg:{\"t\":\"chat\"}", "closed:1" }, sink.Events);
            Assert.Equal(new[] { "hi" }, conn.Sent);
            Assert.False(hub.IsOpen(1));
        }

        [Fact]
        public void AStaleConnectionOfAReopenedSlotIsIgnored()
        {
            var factory = new ScriptedWsFactory();
            var sink = new RecordingSink();
            var hub = SocketHubTestKit.Make(factory, sink);
            hub.Open(1, "ws://a/live/room/1");
            var stale = factory.Made[0];
            // Reopening slot 1 closes its first connection, and nothing that connection raises
            // afterwards may reach the sink.
            hub.Open(1, "ws://a/live/room/2");
            Assert.True(stale.ClosedByHub);
            stale.SimulateOpen();
            stale.SimulateText("old");
            stale.SimulateClose(1000);
            factory.Made[1].SimulateText("new");
            hub.Pump();
            Assert.Equal(new[] { "msg:new" }, sink.Events);
        }

        [Fact]
        public void AReplacedSessionClosesEverySlot()
        {
            var factory = new ScriptedWsFactory();
            var sink = new RecordingSink();
            var hub = SocketHubTestKit.Make(factory, sink);
            hub.Open(1, "ws://a/live/room/1");
            hub.Open(2, "ws://a/live/user/1");
            factory.Made[0].SimulateOpen();
            factory.Made[1].SimulateOpen();
            // A message starting with ReplacedPrefix, here on slot 2, closes both slots and not
            // only the one it came on.
            factory.Made[1].SimulateText(SocketHub.ReplacedPrefix + ",\"by\":\"x\"}");
            hub.Pump();
            Assert.Equal("replaced", sink.Events[sink.Events.Count - 1]);
            Assert.True(factory.Made[0].ClosedByHub && factory.Made[1].ClosedByHub);

            hub.Open(1, "ws://a/live/room/1");
            // A close carrying ReplacedCloseCode is also reported as replaced, which makes the
            // second replaced event.
            factory.Made[2].SimulateClose(SocketHub.ReplacedCloseCode);
            hub.Pump();
            Assert.Equal(2, sink.Events.FindAll(e => e == "replaced").Count);
        }

        [Fact]
        public void TheSessionIsAddedToLiveUrlsOnly()
        {
            var factory = new ScriptedWsFactory();
            var hub = SocketHubTestKit.Make(factory, new RecordingSink(), "abc");
            hub.Open(1, "ws://a/live/room/1");
            hub.Open(2, "ws://a/live/user/1?x=1");
            hub.Open(3, "ws://a/realtime/v1/websocket");
            // The key is joined with ? when the URL has no query and with & when it has one, so
            // live/user/1?x=1 becomes live/user/1?x=1&s=abc; the realtime URL is left as it is.
            Assert.Equal("ws://a/live/room/1?s=abc", factory.Made[0].Url);
            Assert.Equal("ws://a/live/user/1?x=1&s=abc", factory.Made[1].Url);
            Assert.Equal("ws://a/realtime/v1/websocket", factory.Made[2].Url);
        }
    }
}
