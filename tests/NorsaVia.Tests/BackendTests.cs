/*
 * Runs the game's client, realtime room and socket hub against a BackendServer started in-process
 * on a free loopback port. Before each test, InitializeAsync starts a fresh server and makes a
 * temporary folder. It writes StreamingAssets/backend.json there with every URL pointing at that
 * server, and redirects both Application paths into the folder. DisposeAsync puts the paths back,
 * stops the server and deletes the folder. Client callbacks land only as frames run, so each test
 * starts a request and then drives frames through RunUntil until a flag set by the callback holds.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Backend;
using NorsaVia.Network;
using NorsaVia.Room;
using NorsaVia.UI;
using UnityEngine;
using Xunit;

namespace NorsaVia.Tests
{
    /// <summary>The game's SupabaseClient, realtime room and live sockets against the backend stand-in, run in-process.</summary>
    public class BackendTests : IAsyncLifetime
    {
        /// <summary>
        /// Started anew for each test; its Url is the base of every endpoint written into
        /// backend.json.
        /// </summary>
        private BackendServer server;
        /// <summary>
        /// temp is the per-test folder; dataPath and persistentPath hold Application's earlier
        /// values so DisposeAsync can restore them.
        /// </summary>
        private string temp, dataPath, persistentPath;

        public async Task InitializeAsync()
        {
            // Port 0 lets the operating system choose a free port, so the actual address is read
            // back from server.Url.
            server = await BackendServer.StartAsync("http://127.0.0.1:0");
            temp = Directory.CreateTempSubdirectory("norsavia-backend-").FullName;
            Directory.CreateDirectory(Path.Combine(temp, "StreamingAssets"));
            File.WriteAllText(Path.Combine(temp, "StreamingAssets", "backend.json"),
                "{\"supabaseUrl\":\"" + server.Url + "\",\"anonKey\":\"test-anon\",\"liveUrl\":\""
                + server.Url.Replace("http://", "ws://") + "/live\",\"siteUrl\":\"" + server.Url + "\"}");
            // Saved before the overrides below, which DisposeAsync undoes in the same pairing.
            dataPath = Application.dataPath;
            persistentPath = Application.persistentDataPath;
            // Both paths point inside temp, so anything a test writes under them goes when the
            // folder is deleted.
            Application.dataPath = temp;
            Application.persistentDataPath = Path.Combine(temp, "persistent");
            EngineLoop.Reset();
        }

        public async Task DisposeAsync()
        {
            EngineLoop.Reset();
            Application.dataPath = dataPath;
            Application.persistentDataPath = persistentPath;
            // The server is disposed before the recursive delete, so the folder is removed last.
            await server.DisposeAsync();
            Directory.Delete(temp, true);
        }

        /// <summary>The client as SceneBootstrap makes it, signed in as a guest when asked.</summary>
        private static SupabaseClient StartClient(bool signIn = true)
        {
            // The client is a component on its own GameObject, made the way the scene makes it.
            var client = new GameObject("SupabaseClient").AddComponent<SupabaseClient>();
            if (signIn)
            {
                // The error callback throws so a failed sign-in can't pass quietly; if the throw
                // never surfaces, RunUntil still fails by timing out.
                client.SignInAnonymously(null, err => throw new Exception(err));
                RunUntil(() => client.IsAuthenticated);
            }
            return client;
        }

        /// <summary>Runs frames until <paramref name="done"/> holds, at Unity's pace (a frame of real time each), so
        /// the realtime room's heartbeat clock doesn't run ahead of the sockets' threads.</summary>
        private static void RunUntil(Func<bool> done, Action eachFrame = null)
        {
            // Ten seconds of wall-clock time bound the wait; at about 16 ms a pass, that is
            // roughly 600 frames.
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < end)
            {
                // Each pass runs one engine frame, then the optional per-frame hook such as a
                // SocketHub pump, then sleeps 16 ms.
                EngineLoop.RunFrame();
                eachFrame?.Invoke();
                Thread.Sleep(16);
            }
            // done is checked once more after the loop, so a condition met on the last frame still
            // passes, and a real timeout fails with "timed out".
            Assert.True(done(), "timed out");
        }

        [Fact]
        public void AGuestSignsIn()
        {
            SupabaseClient client = StartClient();

            Assert.True(client.IsGuestAccount);
            Assert.False(string.IsNullOrEmpty(client.UserId));
        }

        [Fact]
        public void ARoomWrittenIsReadBack()
        {
            SupabaseClient client = StartClient();
            RoomData read = null;

            // GetRoomFull is called inside the create callback so it reads back the id the server
            // assigned.
            client.CreateRoom(new RoomData { name = "Night shift", description = "Quiet coding" }, null,
                made => client.GetRoomFull(made.id, room => read = room, err => throw new Exception(err)),
                err => throw new Exception(err));
            RunUntil(() => read != null);

            Assert.Equal("Night shift", read.name);
            Assert.Equal("Quiet coding", read.description);
            // owner_id was never set in the RoomData sent, so it has to come from the create path
            // as the signed-in user.
            Assert.Equal(client.UserId, read.owner_id);
        }

        [Fact]
        public void ThePasswordSetByItsFunctionShowsInTheRoomFunction()
        {
            SupabaseClient client = StartClient();
            RoomData read = null;

            // The password goes as CreateRoom's second argument; reading back by id expects
            // has_password set and needs_password clear for this same client.
            client.CreateRoom(new RoomData { name = "Locked" }, "secret",
                made => client.GetRoomById(made.id, room => read = room, err => throw new Exception(err)),
                err => throw new Exception(err));
            RunUntil(() => read != null);

            Assert.True(read.has_password);
            Assert.False(read.needs_password);
        }

        [Fact]
        public void ABroadcastInTheRoomReachesTheOtherSocket()
        {
            SupabaseClient client = StartClient();
            // The RealtimeRoom joins room-7 while a raw socket opens the same room's path and
            // joins its channel by hand, acting as a second player.
            var live = new GameObject("RealtimeRoom").AddComponent<RealtimeRoom>();
            live.Join("room-7");
            var received = new ConcurrentQueue<string>();
            var other = new ClientWebSocketConnection();
            other.Start(client.LiveUrl + "/room/room-7", () => { }, received.Enqueue, _ => { });
            RunUntil(() => live.Joined && other.IsOpen);
            // A Phoenix-style phx_join for topic realtime:room:room-7; the wait for one message
            // before broadcasting is the wait for the reply to this join.
            other.Send("{\"topic\":\"realtime:room:room-7\",\"event\":\"phx_join\",\"payload\":{},\"ref\":\"1\",\"join_ref\":\"1\"}");
            RunUntil(() => received.Count > 0);

            Assert.True(live.Broadcast("furniture", "{\"id\":\"chair-1\"}"));
            RunUntil(() => received.Count > 1);

            // The first queued message is the join reply and is dropped; the second must be the
            // furniture broadcast.
            received.TryDequeue(out _);
            received.TryDequeue(out string text);
            Assert.Contains("\"event\":\"furniture\"", text);
            Assert.Contains("\"id\":\"chair-1\"", text);
            other.Close();
        }

        [Fact]
        public void ASecondLiveConnectionOfThePlayerReplacesTheFirst()
        {
            SupabaseClient client = StartClient();
            // The auth token rides as query parameter t and is escaped so characters such as + or
            // / survive the URL.
            string url = client.LiveUrl + "/user/" + client.UserId + "?t=" + Uri.EscapeDataString(client.AuthToken);
            var firstSink = new RecordingSink();
            var secondSink = new RecordingSink();
            // Both hubs open slot 1 on the same URL with different Session values, as two runs of
            // one player would.
            var first = new SocketHub(() => new ClientWebSocketConnection(), firstSink) { Session = "first" };
            var second = new SocketHub(() => new ClientWebSocketConnection(), secondSink) { Session = "second" };

            first.Open(1, url);
            RunUntil(() => firstSink.Events.Contains("open:1"), () => first.Pump());
            second.Open(1, url);
            // Both hubs are pumped so the first can receive its replaced event; the second must
            // never get one and keeps slot 1 open.
            RunUntil(() => firstSink.Events.Contains("replaced"), () => { first.Pump(); second.Pump(); });

            Assert.False(first.IsOpen(1));
            Assert.True(second.IsOpen(1));
            Assert.DoesNotContain("replaced", secondSink.Events);
            second.CloseAll();
        }

        [Fact]
        public void AWrongPasswordGivesTheSignInScreensMessage()
        {
            // The account is made by sign-up without a guest sign-in first; ClearAuth then drops
            // that session so the later sign-in starts signed out.
            SupabaseClient client = StartClient(signIn: false);
            bool signedUp = false;
            client.SignUpWithEmail("ana@example.com", "right-password", _ => signedUp = true, err => throw new Exception(err));
            RunUntil(() => signedUp);
            client.ClearAuth();
            string error = null;

            client.SignInWithEmail("ana@example.com", "wrong-password", _ => { }, err => error = err);
            RunUntil(() => error != null);

            // The raw server error is mapped to the sign-in screen's text, and the failed attempt
            // must leave the client signed out.
            Assert.Equal("Email or password is wrong.", DesktopSignIn.FriendlyError(error, false));
            Assert.False(client.IsAuthenticated);
        }

        [Fact]
        public void AReadOfNoRoomIsAnErrorNotAnEmptyRoom()
        {
            SupabaseClient client = StartClient();
            string error = null;

            // The success callback throws, so an empty room coming back fails the test instead of
            // counting as a read.
            client.GetRoomFull("no-such-room", _ => throw new Exception("a room came back"), err => error = err);
            RunUntil(() => error != null);

            Assert.StartsWith("Room not found", error);
        }

        [Fact]
        public void TheSessionIsKeptForTheNextRun()
        {
            SupabaseClient first = StartClient();
            first.SetUserName("Ana");
            string userId = first.UserId;

            // EngineLoop.Reset ends the first run. The second client does not sign in, and the
            // AuthManager added next is expected to bring back the same user id, name and guest
            // flag.
            EngineLoop.Reset();
            SupabaseClient client = StartClient(signIn: false);
            new GameObject("AuthManager").AddComponent<AuthManager>();
            RunUntil(() => client.IsAuthenticated);

            Assert.Equal(userId, client.UserId);
            Assert.Equal("Ana", client.UserName);
            Assert.True(client.IsGuestAccount);
        }
    }
}
