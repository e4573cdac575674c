using System;
using System.Collections.Generic;
using System.Text;

namespace NorsaVia.Network
{
    /// <summary>Things: placed furniture, the inventory, trades between two players, and what
    /// the displays and arcade cabinets show.</summary>
    public partial class SupabaseClient
    {
        /// <summary>Raised after any write to a room's furniture, so the room's live channel can
        /// tell the others to look again.</summary>
        public static event Action FurnitureWritten;

        /// <summary>Official-room seed writes not yet answered; a sync waits until they are.</summary>
        public int FurnitureSeedsInFlight { get; private set; }

        // ---------------- placed furniture ----------------

        public void GetFurniture(string roomId, Action<FurniturePlacementData[]> onSuccess, Action<string> onError)
        {
            GetRows("room_furniture?room_id=" + Eq(roomId) + "&select=*&order=created_at.asc", onSuccess, onError);
        }

        private static string FurnitureJson(FurniturePlacementData row)
        {
            return Obj("?id", row.id, "room_id", row.room_id, "item_id", row.item_id, "grid_x", row.grid_x, "grid_y", row.grid_y,
                "rotation", row.rotation, "support_item_id", row.support_item_id, "colour", row.colour,
                "placed_by", row.placed_by, "locked", row.locked, "?game_url", row.game_url);
        }

        /// <summary>Places one piece; onSuccess gets its row id. The server refuses a piece the
        /// player does not own.</summary>
        public void SaveFurniture(FurniturePlacementData row, Action<string> onSuccess, Action<string> onError)
        {
            Insert("room_furniture", FurnitureJson(row), json =>
            {
                FurniturePlacementData saved = One<FurniturePlacementData>(json);
                FurnitureWritten?.Invoke();
                onSuccess?.Invoke(saved != null ? saved.id : row.id);
            }, onError);
        }

        /// <summary>Saves an official room's built-in pieces in one batch, keeping their ids.</summary>
        public void SeedFurniture(FurniturePlacementData[] rows, Action onSuccess, Action<string> onError)
        {
            var json = new StringBuilder("[");
            foreach (FurniturePlacementData row in rows)
                json.Append(json.Length > 1 ? "," : "").Append(FurnitureJson(row));
            FurnitureSeedsInFlight++;
            Upsert("room_furniture", "id", json.Append(']').ToString(), _ =>
            {
                FurnitureSeedsInFlight--;
                FurnitureWritten?.Invoke();
                onSuccess?.Invoke();
            }, err =>
            {
                FurnitureSeedsInFlight--;
                onError?.Invoke(err);
            });
        }

        private void PatchFurniture(string id, string json, Action onSuccess, Action<string> onError)
        {
            Patch("room_furniture?id=" + Eq(id), json, () =>
            {
                FurnitureWritten?.Invoke();
                onSuccess?.Invoke();
            }, onError);
        }

        public void DeleteFurniture(string id, Action onSuccess, Action<string> onError)
        {
            Delete("room_furniture?id=" + Eq(id), () =>
            {
                FurnitureWritten?.Invoke();
                onSuccess?.Invoke();
            }, onError);
        }

        /// <summary>Takes every piece out of the room (a builder tool).</summary>
        public void ClearRoomFurniture(string roomId)
        {
            Delete("room_furniture?room_id=" + Eq(roomId), () => FurnitureWritten?.Invoke(), null);
        }

        /// <summary>A move: fine-grid cell, rotation and the piece it stands on (null = the floor).</summary>
        public void UpdateFurniturePosition(string id, int gridX, int gridY, int rotation, string supportItemId,
                                            Action onSuccess, Action<string> onError)
        {
            PatchFurniture(id, Obj("grid_x", gridX, "grid_y", gridY, "rotation", rotation, "support_item_id", supportItemId),
                onSuccess, onError);
        }

        public void UpdateFurnitureRotation(string id, int rotation, Action onSuccess, Action<string> onError)
        {
            PatchFurniture(id, Obj("rotation", rotation), onSuccess, onError);
        }

        public void UpdateFurnitureColour(string id, string colour, Action onSuccess, Action<string> onError)
        {
            PatchFurniture(id, Obj("colour", colour), onSuccess, onError);
        }

        public void UpdateFurnitureLocked(string id, bool locked)
        {
            PatchFurniture(id, Obj("locked", locked), null, null);
        }

        /// <summary>The game an arcade cabinet opens.</summary>
        public void UpdateArcadeGameUrl(string id, string url, Action onSuccess, Action<string> onError)
        {
            PatchFurniture(id, Obj("game_url", url), onSuccess, onError);
        }

        public void IncrementArcadePlays(string furnitureId)
        {
            Rpc("increment_arcade_plays", Obj("p_furniture", furnitureId), null, null);
        }

        // ---------------- inventory ----------------

        public void GetInventory(Action<FurnitureInventoryRow[]> onSuccess, Action<string> onError)
        {
            GetRows("furniture_inventory?user_id=" + Eq(UserId) + "&select=item_id,count", onSuccess, onError);
        }

        /// <summary>Sets how many of an item the player owns (0 = none left).</summary>
        public void UpsertInventoryItem(string itemId, int count, Action onSuccess, Action<string> onError)
        {
            Upsert("furniture_inventory", "user_id,item_id", Obj("user_id", UserId, "item_id", itemId, "count", count),
                _ => onSuccess?.Invoke(), onError);
        }

        // ---------------- trades ----------------

        /// <summary>Asks another player in the room to trade; onSuccess gets the new trade's id.</summary>
        public void TradeRequest(string targetUserId, string roomId, string myName, string targetName,
                                 Action<string> onSuccess, Action<string> onError)
        {
            Insert("trade_sessions", Obj("initiator_id", UserId, "initiator_name", myName, "target_id", targetUserId,
                "target_name", targetName, "room_id", roomId, "status", "pending"), json =>
            {
                TradeSessionData made = One<TradeSessionData>(json);
                if (made == null) onError?.Invoke("The trade was not made | HTTP 200: " + json);
                else onSuccess?.Invoke(made.id);
            }, onError);
        }

        /// <summary>One trade as it stands; null when it is gone.</summary>
        public void GetTrade(string tradeId, Action<TradeSessionData> onSuccess, Action<string> onError)
        {
            GetFirst("trade_sessions?id=" + Eq(tradeId) + "&select=*", onSuccess, onError);
        }

        /// <summary>The player's trades still under way, newest first.</summary>
        public void GetActiveTrades(Action<TradeSessionData[]> onSuccess, Action<string> onError = null)
        {
            GetRows("trade_sessions?or=(initiator_id." + Eq(UserId) + ",target_id." + Eq(UserId) + ")"
                    + "&status=in.(pending,open,accepted)&select=*&order=created_at.desc", onSuccess, onError);
        }

        /// <summary>Opens a requested trade, or declines or cancels one.</summary>
        public void TradeRespond(string tradeId, bool accept, Action onSuccess, Action<string> onError)
        {
            Rpc("trade_respond", Obj("p_trade", tradeId, "p_accept", accept), _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>Replaces the player's side of the offer. The server checks ownership and the
        /// gift limits.</summary>
        public void TradeSetOffer(string tradeId, List<TradeItemData> items, Action onSuccess, Action<string> onError)
        {
            var json = new StringBuilder("[");
            foreach (TradeItemData item in items)
                json.Append(json.Length > 1 ? "," : "").Append(Obj("item_id", item.item_id, "count", item.count));
            Rpc("trade_set_offer", Obj("p_trade", tradeId, "p_items", new RawJson(json.Append(']').ToString())),
                _ => onSuccess?.Invoke(), onError);
        }

        public void TradeSetBeans(string tradeId, int beans, Action onSuccess, Action<string> onError)
        {
            Rpc("trade_set_beans", Obj("p_trade", tradeId, "p_beans", beans), _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>Accepts the offers as they stand, or takes the accept back.</summary>
        public void TradeAccept(string tradeId, bool accept, Action onSuccess, Action<string> onError)
        {
            Rpc("trade_accept", Obj("p_trade", tradeId, "p_accept", accept), _ => onSuccess?.Invoke(), onError);
        }

        public void TradeConfirm(string tradeId, Action onSuccess, Action<string> onError)
        {
            Rpc("trade_confirm", Obj("p_trade", tradeId), _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>Swaps the items and beans of a confirmed trade; onSuccess hears whether it
        /// went through (false when something offered is no longer there).</summary>
        public void CompleteTrade(string tradeId, Action<bool> onSuccess, Action<string> onError)
        {
            Rpc("trade_complete", Obj("p_trade", tradeId), reply => onSuccess?.Invoke((reply ?? "").Trim() == "true"), onError);
        }

        /// <summary>Both sides' offered items.</summary>
        public void GetTradeItems(string tradeId, Action<TradeItemData[]> onSuccess, Action<string> onError)
        {
            GetRows("trade_items?trade_id=" + Eq(tradeId) + "&select=*", onSuccess, onError);
        }

        // ---------------- displays ----------------

        /// <summary>What a display shows; null when its owner never set it.</summary>
        public void GetDisplayMedia(string furnitureId, Action<DisplayMediaData> onSuccess, Action<string> onError)
        {
            GetFirst("display_media?furniture_id=" + Eq(furnitureId) + "&select=*", onSuccess, onError);
        }

        public void SaveDisplayMedia(DisplayMediaData row, Action onSuccess, Action<string> onError)
        {
            Upsert("display_media", "furniture_id", Obj("furniture_id", row.furniture_id, "room_id", row.room_id,
                    "media_type", row.media_type, "media_url", row.media_url, "poster_url", row.poster_url,
                    "title", row.title, "tagline", row.tagline, "link_url", row.link_url,
                    "youtube_id", row.youtube_id, "youtube_start", row.youtube_start),
                _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>Uploads a display's picture or video; onSuccess gets its public address.</summary>
        public void UploadDisplayMedia(string roomId, string furnitureId, byte[] data, string ext,
                                       Action<string> onSuccess, Action<string> onError)
        {
            Upload("display-media", roomId + "/" + furnitureId + "-" + Guid.NewGuid().ToString("N") + "." + ext,
                data, MimeOf(ext), onSuccess, onError);
        }

        /// <summary>Shows a YouTube video on the display; refusals come as a reply with a reason.</summary>
        public void SetDisplayYouTube(string furnitureId, string videoId, int startSeconds,
                                      Action<Reply> onSuccess, Action<string> onError)
        {
            RpcOne("display_set_youtube", Obj("p_furniture", furnitureId, "p_video", videoId, "p_start", startSeconds),
                onSuccess, onError);
        }

        public void ClearDisplayYouTube(string furnitureId, Action<Reply> onSuccess, Action<string> onError)
        {
            RpcOne("display_clear_youtube", Obj("p_furniture", furnitureId), onSuccess, onError);
        }

        public void IncrementDisplayViews(string furnitureId)
        {
            Rpc("increment_display_views", Obj("p_furniture", furnitureId), null, null);
        }

        public void IncrementDisplayClicks(string furnitureId)
        {
            Rpc("increment_display_clicks", Obj("p_furniture", furnitureId), null, null);
        }

        private static string MimeOf(string ext)
        {
            switch ((ext ?? "").ToLowerInvariant())
            {
                case "png": return "image/png";
                case "gif": return "image/gif";
                case "jpg":
                case "jpeg": return "image/jpeg";
                case "mp4": return "video/mp4";
                default: return "application/octet-stream";
            }
        }
    }
}
