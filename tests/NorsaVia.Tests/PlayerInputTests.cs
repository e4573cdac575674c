/*
 * Two jobs are checked in one signed-in game shared through the GameRun fixture. The first presses
 * Ctrl+Enter to open the cafe board and post from its quick field, then reads cafe_posts over REST
 * to see that an empty post added no row. The second opens a raw live connection that joins the
 * room's topic as Mira, checks that the player's wave and dance show in
 * Character3DDirect.ActionLog and reach her as [act] chat broadcasts, then turns the flow around
 * with a presence row and a broadcast from her.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using NorsaVia.Character;
using NorsaVia.Network;
using NorsaVia.Player;
using NorsaVia.UI;
using UnityEngine;
using Xunit;
using static NorsaVia.Tests.GameRun;

namespace NorsaVia.Tests
{
    /// <summary>
    /// Jobs that rest on held keys and on the avatar's action clips, in one signed-in game. Another player in the
    /// room is a live connection to it and the presence row their client would have written.
    /// </summary>
    public class PlayerInputTests : IClassFixture<GameRun>
    {
        /// <summary>
        /// Mira's user id, written into her presence row and the u field of her broadcast;
        /// FindCharacter looks up her avatar by it.
        /// </summary>
        private const string Mira = "mira-0000-0000-0003";
        private readonly GameRun run;

        public PlayerInputTests(GameRun run)
        {
            this.run = run;
        }

        private static string Me => SupabaseClient.Instance.UserId;

        [Fact]
        public void CtrlEnterOpensTheCafeBoardAndPostsUpdatesButNotAnEmptyOne()
        {
            run.Run("key Ctrl+Enter");
            Assert.True(Find<CafeBoardUI>().IsOpen);
            run.Run("type BoardQuickPost Sanded the counter");
            run.Run("key Ctrl+Enter");
            run.WaitFor(() => Rest.Send(run, "GET", "cafe_posts").Contains("Sanded the counter"));
            Assert.False(Find<CafeBoardUI>().IsOpen);

            // The first press opens the board again, and the second, with the quick field empty,
            // posts nothing and leaves the board showing the prompt checked below.
            run.Run("key Ctrl+Enter");
            run.Run("key Ctrl+Enter");
            Assert.Contains("Write something to share first.", run.Run("dump CafeBoardPanel"));
            run.Run("type BoardQuickPost Oiled it too");
            run.Run("key Ctrl+Enter");
            run.WaitFor(() => Rest.Send(run, "GET", "cafe_posts").Contains("Oiled it too"));
            string mine = Rest.Send(run, "GET", "cafe_posts?owner_id=eq." + Me);
            // Counts the "kind":"thought" markers in this player's rows: two markers split the
            // text into three pieces, so 3 - 1 = 2, meaning the empty press added no row.
            Assert.Equal(2, mine.Split("\"kind\":\"thought\"").Length - 1);
        }

        [Fact]
        public void AWaveAndADanceAreActedAndSeenByAnotherPlayerInTheRoom()
        {
            string room = run.Game.CurrentRoomData.id;
            // The start of every frame sent on Mira's connection, so the join and the broadcast
            // use the same topic, "realtime:room:" plus the room id.
            string join = "\"topic\":\"realtime:room:" + room + "\",\"event\":";
            var heard = new ConcurrentQueue<string>();
            var mira = new ClientWebSocketConnection(); // Mira's game, live in the same room
            // Every incoming message is queued in heard, and the other two callbacks do nothing.
            mira.Start(SupabaseClient.Instance.LiveUrl + "/room/" + room, () => { }, heard.Enqueue, _ => { });
            run.WaitFor(() => mira.IsOpen);
            mira.Send("{" + join + "\"phx_join\",\"payload\":{},\"ref\":\"1\",\"join_ref\":\"1\"}");
            // The first message heard is taken as the answer to the join, so broadcasts sent after
            // this point reach the queue.
            run.WaitFor(() => !heard.IsEmpty);

            // ActionLog lines end in "|name|clip", so the player's object name picks out its
            // entries.
            string me = Find<PlayerController>().name;
            run.Run("click ChatUI/Emotes");
            run.Run("click Wave");
            run.Run("type \"Say something…\" /dance");
            run.Run("submit \"Say something…\"");
            Assert.Contains(Character3DDirect.ActionLog, l => l.EndsWith("|" + me + "|Social_WaveHello"));
            Assert.Contains(Character3DDirect.ActionLog, l => l.EndsWith("|" + me + "|Dance_Salsa"));
            // The broadcast is asynchronous, so the test waits until both messages arrive, one per
            // action, each with m set to "[act]" plus the action.
            run.WaitFor(() => heard.Count(m => m.Contains("[act]")) == 2);
            Assert.Contains(heard, m => m.Contains("\"m\":\"[act]wave\""));
            Assert.Contains(heard, m => m.Contains("\"m\":\"[act]dance\""));

            // Mira, beside the player, waves back: her avatar here acts it.
            Vector3 at = Find<PlayerController>().transform.position + Vector3.right;
            // One unit to the right of the player; the world x and z become the row's pos_x and
            // pos_y.
            Rest.Send(run, "POST", "player_presence", "{\"user_id\":\"" + Mira + "\",\"user_name\":\"Mira\",\"room_id\":\"" + room
                + "\",\"pos_x\":" + at.x + ",\"pos_y\":" + at.z + ",\"last_seen_at\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
            Character3DDirect body = null;
            // The name of Mira's avatar is needed for the log check, so the test waits until her
            // presence row has produced it.
            run.WaitFor(() => (body = Find<MultiplayerManager>().FindCharacter(Mira)) != null);
            // A Phoenix frame with event broadcast, wrapping a chat event in the same shape as the
            // player's own: u, n, m, x and y.
            mira.Send("{" + join + "\"broadcast\",\"payload\":{\"type\":\"broadcast\",\"event\":\"chat\",\"payload\":{\"u\":\"" + Mira
                + "\",\"n\":\"Mira\",\"m\":\"[act]wave\",\"x\":" + at.x + ",\"y\":" + at.z + "}},\"ref\":\"2\",\"join_ref\":\"1\"}");
            run.WaitFor(() => Character3DDirect.ActionLog.Exists(l => l.EndsWith("|" + body.name + "|Social_WaveHello")));
            mira.Close();
            // Removes Mira's presence row so that later tests in the fixture do not see her in the
            // room.
            Rest.Send(run, "DELETE", "player_presence?user_id=eq." + Mira);
            Assert.Contains(Character3DDirect.ActionLog, l => l.EndsWith("|" + body.name + "|Social_WaveHello"));
        }
    }
}
