using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Backend;
using NorsaVia.Network;
using NorsaVia.Room;
using UnityEngine;

namespace NorsaVia.Tests
{
    /// <summary>
    /// The game as a player starts it: the backend stand-in in-process on a free loopback port, the game pointed at it
    /// (its own StreamingAssets with a backend.json, fresh PlayerPrefs), started through the player, signed in on the
    /// sign-in card with an account made on the site, and in the room it lands in. Send commands through Player.
    /// </summary>
    public class GameRun : IDisposable
    {
        public const string Password = "secret123";

        /// <summary>
        /// A folder per run, so runs never share copied assets or saved data.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "norsavia-run-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before the player starts, so Dispose can put the test's own context back.
        /// </summary>
        private readonly SynchronizationContext callerContext = SynchronizationContext.Current;

        public BackendServer Server { get; }
        public UnityPlayer.Player Player { get; }
        /// <summary>What the player printed (dumps, failed commands).</summary>
        public StringWriter Output { get; } = new StringWriter();
        /// <summary>Every exception the game logged.</summary>
        public List<string> Exceptions { get; } = new List<string>();
        public string Email { get; } = "player-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
        public GameManager Game { get; }

        public GameRun() : this(null)
        {
        }

        /// <summary>
        /// The same start, signed in by clicking <paramref name="cardChoice"/> on the sign-in card instead of with email, and
        /// with what the site's operator does to the new account (given its user id) before the player signs in.
        /// </summary>
        internal GameRun(string cardChoice = null, Action<GameRun, string> beforeSignIn = null)
        {
            // Run on the thread pool so blocking on the result does not wait on the caller's
            // context. Port 0 takes a free port, and Server.Url carries the real one.
            Server = Task.Run(() => BackendServer.StartAsync("http://127.0.0.1:0")).GetAwaiter().GetResult();
            string assets = Path.Combine(folder, "StreamingAssets");
            CopyFolder(Application.streamingAssetsPath, assets);
            string host = Server.Url.Substring(Server.Url.IndexOf("://", StringComparison.Ordinal) + 3);
            // Written after the copy, so it replaces any backend.json that came with the assets.
            File.WriteAllText(Path.Combine(assets, "backend.json"), "{\"supabaseUrl\":\"" + Server.Url + "\",\"anonKey\":\"local-anon-key\","
                + "\"liveUrl\":\"ws://" + host + "/live\",\"siteUrl\":\"" + Server.Url + "\"}");
            // The paths and the log hook are set before the player starts, so startup reads this
            // folder and startup exceptions are recorded.
            Application.streamingAssetsPath = assets;
            Application.persistentDataPath = Path.Combine(folder, "persistent");
            Application.logMessageReceived += OnLog;
            // The account exists before the game opens, and beforeSignIn gets its id while the
            // player is not yet signed in.
            string userId = SignUpOnTheSite();
            beforeSignIn?.Invoke(this, userId);

            Player = new UnityPlayer.Player(Output);
            Player.Start();
            Run("frames 5");
            if (cardChoice != null)
            {
                Run("click " + cardChoice);
            }
            else
            {
                Run("click Having trouble? Sign in with email and password");
                Run("type Email " + Email);
                Run("type Password " + Password);
                Run("click Sign in");
            }
            Game = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            // At most 60 waits of half a second, which is 30 seconds of game time.
            for (int i = 0; i < 60 && !(Game.CurrentRoomData != null && Game.RoomJoinFinished); i++) Run("wait 0.5");
            if (Game.CurrentRoomData == null || !Game.RoomJoinFinished)
                throw new InvalidOperationException("The game did not land in a room:\n" + string.Join("\n", Exceptions));
        }

        /// <summary>Runs one player command and returns what it printed.</summary>
        public string Run(string command)
        {
            return Player.Run(command);
        }

        /// <summary>Runs the game a quarter second at a time until <paramref name="done"/> holds (ten seconds at most, or <paramref name="seconds"/>).</summary>
        public void WaitFor(Func<bool> done, float seconds = 10f)
        {
            // With the default of 10 seconds this is 40 steps. It returns without failing if done
            // never holds, so callers assert afterwards.
            for (int i = 0; i < seconds * 4 && !done(); i++) Run("wait 0.25");
        }

        /// <summary>A new open room of the player's own, made over REST, and the player standing in it once it has loaded.</summary>
        public RoomData EnterOwnRoom(string name)
        {
            // The insert answers with a one-row JSON array. Trimming the brackets leaves the
            // object that JsonUtility can read.
            var room = JsonUtility.FromJson<RoomData>(Rest.Send(this, "POST", "rooms", "{\"name\":\"" + name + "\",\"owner_id\":\""
                + SupabaseClient.Instance.UserId + "\",\"layout_id\":\"square_small\",\"access\":\"open\"}").Trim('[', ']'));
            Game.JoinRoom(room);
            // "not found" from the dump means the loading cover is gone, so the room is showing.
            WaitFor(() => Game.CurrentRoomData.id == room.id && Game.RoomJoinFinished
                && Run("dump LoadingScreen/Cover").StartsWith("not found"));
            return room;
        }

        /// <summary>The first active object of a type in the scene.</summary>
        public static T Find<T>() where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindFirstObjectByType<T>();
        }

        public void Dispose()
        {
            // The player quits before the engine loop is reset and the paths are cleared.
            Player.Run("quit");
            EngineLoop.Reset();
            Application.logMessageReceived -= OnLog;
            Application.streamingAssetsPath = null;
            Application.persistentDataPath = null;
            SynchronizationContext.SetSynchronizationContext(callerContext);
            // Stopped on the thread pool for the same reason it was started there.
            Task.Run(() => Server.DisposeAsync().AsTask()).GetAwaiter().GetResult();
            // A file still held open leaves the folder behind rather than failing the test.
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception) Exceptions.Add(condition);
        }

        // The account the player made on the website before opening the desktop game.
        private string SignUpOnTheSite()
        {
            using (var http = new HttpClient())
            {
                var body = new StringContent("{\"email\":\"" + Email + "\",\"password\":\"" + Password + "\"}", Encoding.UTF8, "application/json");
                var res = http.PostAsync(Server.Url + "/auth/v1/signup", body).GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return System.Text.Json.JsonDocument.Parse(res.Content.ReadAsStringAsync().Result).RootElement.GetProperty("user").GetProperty("id").GetString();
            }
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
