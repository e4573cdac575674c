using System;
using NorsaVia.Chat;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Progression;
using NorsaVia.UI;
using UnityEngine;
using Xunit;
using static NorsaVia.Tests.GameRun;

namespace NorsaVia.Tests
{
    /// <summary>
    /// The player's jobs, each done once through the game as a player does it, in one signed-in game:
    /// chatting, making a room, and a trade with another player that completes.
    /// </summary>
    public class JobTests : IClassFixture<GameRun>
    {
        /// <summary>
        /// One game and one account serve every fact here, so state carries between tests.
        /// </summary>
        private readonly GameRun run;

        public JobTests(GameRun run)
        {
            this.run = run;
        }

        private static string Me => SupabaseClient.Instance.UserId;

        [Fact]
        public void ALineSentInTheChatBarShowsInTheRoomAndIsStored()
        {
            string room = run.Game.CurrentRoomData.id;
            run.Run("type \"Say something…\" hello from the counter");
            run.Run("submit \"Say something…\"");
            string rows = "chat_messages?room_id=eq." + room + "&user_id=eq." + Me;
            run.WaitFor(() => Rest.Send(run, "GET", rows).Contains("hello from the counter"), 15f);

            // A bubble is named after the speaker's user name.
            Assert.Contains(UnityEngine.Object.FindObjectsByType<ChatBubble>(FindObjectsSortMode.None), b => b.name == "ChatBubble_" + SupabaseClient.Instance.UserName);
            // The history is toggled open and closed again, so the shared game is left as it was.
            run.Run("click ChatUI/Room chat history");
            Assert.Contains("hello from the counter", run.Run("dump UICanvas/RoomChatHistory"));
            run.Run("click ChatUI/Room chat history");
            Assert.Contains("\"message\":\"hello from the counter\"", Rest.Send(run, "GET", rows));
        }

        [Fact]
        public void TheNavigatorsCreateWizardMakesARoomAndTakesThePlayerIn()
        {
            run.Run("click RoomHudUI/RoomsButton"); // the HUD's Rooms tile
            run.Run("click NavigatorFooter/CreateRoomButton");
            run.Run("click Just a hangout room");
            run.Run("click WizardFooter/NextHolder"); // past the floor plans
            run.Run("type \"My Cozy Room\" Bean Corner");
            run.Run("click WizardFooter/NextHolder"); // Create room
            run.WaitFor(() => run.Game.CurrentRoomData.name == "Bean Corner" && run.Game.RoomJoinFinished, 15f);

            // %20 is the encoded space in the REST filter.
            string row = Rest.Send(run, "GET", "rooms?owner_id=eq." + Me + "&name=eq.Bean%20Corner");
            Assert.Contains("\"name\":\"Bean Corner\"", row);
            Assert.Equal("Bean Corner", run.Game.CurrentRoomData.name);
            Assert.Contains("\"id\":\"" + run.Game.CurrentRoomData.id + "\"", row);
        }

        /// <summary>
        /// Mira, signed up on the site, asks for a trade and gives a cupcake; the player accepts the request, then the
        /// gift, and confirms. Mira's accept and confirm are her client's RPCs; her offer is the trade_items row
        /// trade_set_offer writes (that RPC refuses accounts in their first hour, and both accounts here are new).
        /// </summary>
        [Fact]
        public void ATradeWithAnotherPlayerCompletesAndHandsOverTheItem()
        {
            const string item = "ccc_cupcake_pink";
            var (mira, token) = Rest.SignUp(run, "mira-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com");
            // Measured against what the player already had, since earlier tests in the shared game
            // may change the bag.
            int had = InventoryManager.Instance.GetCount(item);
            // Mira gets the one cupcake she gives. It is 0 once the trade completes.
            Rest.Send(run, "POST", "furniture_inventory", "{\"user_id\":\"" + mira + "\",\"item_id\":\"" + item + "\",\"count\":1}");
            string session = Rest.Send(run, "POST", "trade_sessions", "{\"initiator_id\":\"" + mira + "\",\"initiator_name\":\"Mira\",\"target_id\":\""
                + Me + "\",\"room_id\":\"" + run.Game.CurrentRoomData.id + "\",\"status\":\"pending\"}");
            string id = JsonUtility.FromJson<SupabaseClient.TradeSessionData>(session.Trim('[', ']')).id;
            Rest.Send(run, "POST", "trade_items", "{\"trade_id\":\"" + id + "\",\"owner_id\":\"" + mira + "\",\"item_id\":\"" + item + "\",\"count\":1}");
            // These rows are written over REST, so the poke is what makes the player's game look
            // at the trade.
            Rest.Send(run, "POST", "/live/poke", "{\"to\":\"" + Me + "\",\"k\":\"trade\"}");

            run.WaitFor(() => run.Run("dump TradeRequestNoticeUI").Contains("wants to trade"), 15f);
            run.Run("click TradeAccept");
            TradeManager trades = TradeManager.Instance;
            // Waits until the trade is open and Mira's one item shows before she accepts.
            run.WaitFor(() => trades.CurrentTrade != null && trades.CurrentTrade.status == "open" && trades.TheirOffer.Count == 1, 15f);
            MiraCalls(token, "trade_accept", "{\"p_trade\":\"" + id + "\",\"p_accept\":true}");
            run.Run("click Accept gift");
            run.WaitFor(() => trades.CurrentTrade != null && trades.CurrentTrade.status == "accepted", 15f);
            // The player confirms first, then Mira. The item moves only after both confirm.
            run.Run("click Confirm trade");
            MiraCalls(token, "trade_confirm", "{\"p_trade\":\"" + id + "\"}");
            run.WaitFor(() => InventoryManager.Instance.GetCount(item) == had + 1, 15f);

            Assert.Equal(had + 1, InventoryManager.Instance.GetCount(item));
            Assert.Contains("\"status\":\"completed\"", Rest.Send(run, "GET", "trade_sessions?id=eq." + id));
            Assert.Contains("\"count\":0", Rest.Send(run, "GET", "furniture_inventory?user_id=eq." + mira + "&item_id=eq." + item));
        }

        /// <summary>An RPC from Mira's client, then the poke it sends the player.</summary>
        private void MiraCalls(string token, string function, string json)
        {
            // Sent with Mira's token, so the RPC acts as her.
            Rest.Post(run, "/rest/v1/rpc/" + function, json, token);
            Rest.Send(run, "POST", "/live/poke", "{\"to\":\"" + Me + "\",\"k\":\"trade\"}");
        }
    }
}
