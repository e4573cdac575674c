using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using NorsaVia.Chat;
using NorsaVia.Network;
using NorsaVia.Pets;
using NorsaVia.UI;
using UnityEngine;
using Xunit;
using static NorsaVia.Tests.GameRun;

namespace NorsaVia.Tests
{
    /// <summary>A dog bought in the shop and let out in the player's own room: a click and the right-click menu reach it.</summary>
    public class PetTests : IClassFixture<GameRun>
    {
        private readonly GameRun run;

        public PetTests(GameRun run)
        {
            this.run = run;
        }

        [Fact]
        public void ABoughtDogInHerRoomIsClickedAndRenamedFromItsMenu()
        {
            string me = SupabaseClient.Instance.UserId;
            run.EnterOwnRoom("Dog corner");
            // The first visit's look picker, if it is open, would cover the shop button.
            run.Run("click LookPanel/Header/Close");

            run.Run("click RoomHudUI/BeansPill");
            run.Run("type ShopPanel/Search… Dog");
            run.Run("click Shop_pet_dog");
            run.Run("click Buy · 250");
            // The purchase is confirmed by the backend; up to 15 seconds are allowed.
            run.WaitFor(() => PetState.Owned, 15f);
            run.Run("click ShopPanel/Detail/Row/Place"); // it reads "Open" for a pet
            run.Run("click Let Buddy out");
            run.Run("click PetPanel/Header/Close");
            run.Run("click ShopPanel/Header/Close");
            PetActor dog = null;
            // IsMine picks this player's dog out of any other pets in the room.
            run.WaitFor(() => (dog = PetActor.All.FirstOrDefault(p => p.IsMine)) != null);
            // Gives the welcome card time to come up, so the next click can put it away.
            run.Run("wait 3");
            run.Run("click Intro_Later"); // the room's welcome card comes up once no window is open

            // 0.3 above the pet's feet so the click lands on its body rather than the floor.
            Vector3 at = Camera.main.WorldToScreenPoint(dog.transform.position + Vector3.up * 0.3f);
            // A bark is a chat bubble named for the pet, "Buddy".
            Func<int> barks = () => UnityEngine.Object.FindObjectsByType<ChatBubble>(FindObjectsSortMode.None).Count(b => b.name == "ChatBubble_Buddy");
            int before = barks();
            run.Run("clickat " + (int)at.x + " " + (int)at.y);
            Assert.Equal(before + 1, barks()); // it answers the click with a bark

            // The trailing 1 makes it the right button, which opens the menu.
            run.Run("clickat " + (int)at.x + " " + (int)at.y + " 1");
            Assert.True(CharacterMenuUI.IsOpen);
            // Quoted because the row's name has spaces.
            run.Run("click \"Row_Name and colour\"");
            run.Run("click PetPanel/Body/Buddy"); // the name field, holding "Buddy"
            // Five Backspaces clear the five letters of "Buddy".
            for (int i = 0; i < 5; i++) run.Run("key Backspace");
            run.Run("type PetPanel/Body/Buddy Biscuit");
            run.Run("submit PetPanel/Body/Buddy");
            run.WaitFor(() => Rest.Send(run, "GET", "player_pets?user_id=eq." + me).Contains("Biscuit"));

            Assert.Equal("Biscuit", dog.PetName);
            Assert.Contains("\"name\":\"Biscuit\"", Rest.Send(run, "GET", "player_pets?user_id=eq." + me + "&kind=eq.dog"));
        }
    }

    /// <summary>A player who quits says bye on the room's live channel and takes her presence away, so the others drop her at once.</summary>
    public class QuitTests : IClassFixture<GameRun>
    {
        private readonly GameRun run;

        public QuitTests(GameRun run)
        {
            this.run = run;
        }

        [Fact]
        public void QuittingSaysByeInTheRoomAndRemovesThePresence()
        {
            string me = SupabaseClient.Instance.UserId, room = run.Game.CurrentRoomData.id;
            // Until the game's own channel has joined, a quit would send no bye on it.
            run.WaitFor(() => Find<RealtimeRoom>().Joined);
            using (var other = new ClientWebSocket()) // another player's socket in the same room
            {
                other.ConnectAsync(new Uri(run.Server.Url.Replace("http://", "ws://") + "/realtime/v1/websocket?apikey=local-anon-key"),
                    CancellationToken.None).GetAwaiter().GetResult();
                // Joins the same topic the game's channel uses, "realtime:room:" plus the room id.
                other.SendAsync(Encoding.UTF8.GetBytes("{\"topic\":\"realtime:room:" + room + "\",\"event\":\"phx_join\",\"payload\":{},\"ref\":\"1\"}"),
                    WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                // The join is confirmed before the quit, so the bye cannot be sent before this
                // socket listens.
                Assert.Contains("phx_reply", Hear(other));

                run.Run("quit");
                string heard = "";
                while (!heard.Contains("\"event\":\"bye\"")) heard = Hear(other);
                Assert.Contains(me, heard);
            }
            Assert.Equal("[]", Rest.Send(run, "GET", "player_presence?user_id=eq." + me));
        }

        /// <summary>The next message on the socket; five quiet seconds fail the test.</summary>
        private static string Hear(ClientWebSocket ws)
        {
            // A message longer than 16384 bytes comes back cut at that size; the rest waits for
            // the next read.
            var buffer = new byte[16384];
            using (var quiet = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                WebSocketReceiveResult r = ws.ReceiveAsync(new ArraySegment<byte>(buffer), quiet.Token).GetAwaiter().GetResult();
                return Encoding.UTF8.GetString(buffer, 0, r.Count);
            }
        }
    }
}
