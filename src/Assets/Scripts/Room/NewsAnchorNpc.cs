/*
 * Spawns and tracks newsdesk presenter characters for a feed room, keeping every live one in the
 * static All list that Under (ray picking) and For (speaker lookup) search. Populate clears any
 * previous anchors, asks NewsFeed for anchor rows and, in the callback, spawns one anchor per row
 * on a valid grid cell, with a single default anchor when no rows come back. Once its model is
 * ready, each anchor turns toward a fixed point in front of it every two seconds, and OnSpoke
 * makes it gesture when a line is spoken.
 */
using System.Collections.Generic;
using NorsaVia.Character;
using NorsaVia.Network;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// The room's newsdesk presenter, spawned from the feed's anchor rows. It faces the
    /// room and gestures when it speaks.
    /// </summary>
    public class NewsAnchorNpc : MonoBehaviour
    {
        /// <summary>
        /// Shared registry: Spawn adds to it, Clear destroys and empties it. Entries can be
        /// destroyed Unity objects, which is why readers test each one against null.
        /// </summary>
        public static readonly List<NewsAnchorNpc> All = new List<NewsAnchorNpc>();
        private static readonly string[] Gestures = { "yes", "thumbs", "think" };

        public string AnchorName { get; private set; }
        public string AnchorId { get; private set; }
        public NorsaVia.Character.Character3DDirect Character => ch;

        private NorsaVia.Character.Character3DDirect ch;
        private Vector3 facePoint;
        private float readyAt;
        private float nextFace;
        private int gestureIndex;

        /// <summary>
        /// Returns the first anchor in list order whose character the ray hits and whose hit is not
        /// hidden behind furniture, not the nearest one. It returns null when none qualifies.
        /// </summary>
        public static NewsAnchorNpc Under(Ray ray)
        {
            for (int i = 0; i < All.Count; i++)
            {
                var anchor = All[i];
                if (anchor == null || anchor.ch == null) continue;
                if (!anchor.ch.TryGetHitDistance(ray, out float d)) continue;
                // With no FurniturePlacement in the scene, no occlusion check is made and the hit
                // counts.
                var fp = Object.FindFirstObjectByType<NorsaVia.Furniture.FurniturePlacement>();
                if (fp != null && fp.FurnitureOccludesRayHit(ray, d)) continue;
                return anchor;
            }
            return null;
        }

        /// <summary>
        /// Returns null for ids NewsFeed does not treat as anchor lines. Otherwise an exact
        /// AnchorId match wins, and the first live anchor is the fallback. It returns null only
        /// when no anchor exists.
        /// </summary>
        public static NewsAnchorNpc For(string userId)
        {
            if (!NewsFeed.IsAnchorLine(userId)) return null;
            NewsAnchorNpc first = null;
            foreach (var anchor in All)
            {
                if (anchor == null) continue;
                first ??= anchor;
                if (userId == anchor.AnchorId) return anchor;
            }
            return first;
        }

        public void ShowCard()
        {
            CafeCrew.ShowCard(AnchorName + " · news anchor", "Reads out the latest stories. Click the news screen for the list.");
        }

        public static void Clear()
        {
            // Destroy is deferred to the end of the frame, so the list still holds these objects
            // until All.Clear empties it.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                if (All[i] != null)
                    Destroy(All[i].gameObject);
            }
            All.Clear();
        }

        public static void Populate(RoomData room, RoomManager rm, NorsaVia.Furniture.FurniturePlacement fp, MonoBehaviour runner)
        {
            // Clear runs before the guards, so populating for a non-feed room still removes the
            // old anchors.
            Clear();
            if (room == null || rm == null || fp == null || !NewsFeed.IsFeedRoomName(room.name)) return;
            string roomId = room.id;
            NewsFeed.ReadAnchors(roomId, rows =>
            {
                // The callback can come after these objects are gone, so they are checked again
                // here.
                if (rm == null || fp == null || runner == null) return;
                var game = Object.FindFirstObjectByType<GameManager>();
                // Drops the result if the game has moved to a different room since the request was
                // made.
                if (game != null && game.CurrentRoomData != null && game.CurrentRoomData.id != roomId) return;
                // A second callback arriving after anchors already spawned is ignored, so anchors
                // are not duplicated.
                if (All.Count > 0) return;
                if (rows == null || rows.Length == 0) rows = new[] { NewsFeed.DefaultAnchor(roomId, room.name) };
                foreach (var row in rows)
                    if (row != null) Spawn(row, rm);
            });
        }

        private static void Spawn(NewsFeed.Anchor row, RoomManager rm)
        {
            var cell = new Vector2Int(row.cell_x, row.cell_y);
            // Rows whose cell is off the grid are skipped silently.
            if (!rm.IsValidCell(cell.x, cell.y)) return;
            var go = new GameObject("NewsAnchor");
            go.transform.position = rm.GridToWorld(cell.x, cell.y);
            var npc = go.AddComponent<NewsAnchorNpc>();
            npc.Init(row, rm, cell);
            All.Add(npc);
        }

        private void Init(NewsFeed.Anchor row, RoomManager rm, Vector2Int cell)
        {
            AnchorId = row.chat_user_id ?? "";
            AnchorName = string.IsNullOrWhiteSpace(row.name) ? "Newsdesk" : row.name.Trim();
            ch = gameObject.AddComponent<NorsaVia.Character.Character3DDirect>();
            ch.SetCustomization(Outfit());
            CafeTag.Attach(transform, AnchorName + " · news anchor", ch, 1.2f);

            // The anchor faces the point four cells further along the grid's y axis. For example,
            // an anchor at cell (3,2) faces GridToWorld(3,6).
            facePoint = rm.GridToWorld(cell.x, cell.y + 4);
            // Turning is held back 0.4 s after spawn; nextFace starts at 0, so the first turn
            // happens on the first frame after that.
            readyAt = Time.time + 0.4f;
        }

        private static NorsaVia.Character.CharacterCustomization Outfit()
        {
            var c = NorsaVia.Character.CharacterCustomization.Barista();
            c.apronStyle = "None";
            c.skinTone = 4;
            c.hairStyle = "Hair_Short";
            c.hairColor = 5;
            c.topStyle = "CollarShirt_Tucked";
            c.topColor = "Vanilla";
            c.bottomColor = "Espresso";
            return c;
        }

        private void Update()
        {
            if (ch == null || !ch.ModelReady || Time.time < readyAt) return;
            if (Time.time >= nextFace)
            {
                nextFace = Time.time + 2f;
                ch.FacePoint(facePoint);
            }
        }

        public void OnSpoke(string message)
        {
            if (ch == null) return;
            // A message ending in "?" after trimming trailing whitespace gets "think". Any other
            // message alternates between the first two gestures, and the index only advances in
            // that branch. Three plain messages give yes, thumbs, yes.
            string gesture = !string.IsNullOrEmpty(message) && message.TrimEnd().EndsWith("?") ? "think" : Gestures[gestureIndex++ % 2];
            CharacterActs.Perform(ch, gesture, -1f);
        }
    }
}
