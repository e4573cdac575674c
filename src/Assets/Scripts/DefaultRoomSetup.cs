using System.Collections;
using System.Collections.Generic;
using NorsaVia.Furniture;
using UnityEngine;

namespace NorsaVia.Room
{
    // Furnishes an official room from its design: plain lines, one placement per
    // line as "item x y [rotation]", blank lines and lines starting with '#'
    // ignored. The bundled designs live in OfficialRoomDesigns; a live copy can
    // be fetched from room_designs/<key>.txt next to the page.
    public static class DefaultRoomSetup
    {
        /// <summary>Number of live design fetches still running.</summary>
        public static int PendingDesigns { get; private set; }

        public static bool TrySetup(string roomName, FurniturePlacement placement, RoomManager roomManager)
        {
            if (string.IsNullOrEmpty(roomName)) return false;
            string lower = roomName.ToLowerInvariant();

            // An underscore in a design key stands for a space in the room name.
            foreach (string key in OfficialRoomDesigns.Keys)
            {
                if (lower.Contains(key.Replace('_', ' ')))
                {
                    PlaceDesign(key, OfficialRoomDesigns.Get(key), placement, roomManager);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Clears all furniture first, so nothing leftover from some other
        /// setup can survive a re-apply.</summary>
        public static void ForceSetup(string roomName, FurniturePlacement placement, RoomManager roomManager)
        {
            placement.ClearAllFurniture();
            TrySetup(roomName, placement, roomManager);
        }

        // Design lines that named an item but could not be placed, kept for
        // RetryMissing.
        static readonly List<string> missingLines = new List<string>();

        static void PlaceDesign(string key, string[] lines, FurniturePlacement p, RoomManager rm)
        {
            int placed = 0;
            missingLines.Clear();
            foreach (string line in lines)
            {
                if (PlaceLine(line, p, rm, out bool pieceLine))
                    placed++;
                else if (pieceLine)
                    missingLines.Add(line.Trim());
            }
            Debug.Log($"[DefaultRoomSetup] {key}: placed {placed} items");
        }

        static bool PlaceLine(string raw, FurniturePlacement p, RoomManager rm, out bool wasPiece)
        {
            wasPiece = false;
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return false;
            var parts = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) return false;
            wasPiece = true;
            int.TryParse(parts[1], out int x);
            int.TryParse(parts[2], out int y);
            int rot = 0;
            if (parts.Length > 3) int.TryParse(parts[3], out rot);
            return P(p, rm, parts[0], x, y, rot) == 1;
        }

        /// <summary>Second chance for the design lines that could not be placed
        /// the last time, for instance because a cell was taken at that moment.</summary>
        /// <returns>Item ids still missing after this retry.</returns>
        public static List<string> RetryMissing(FurniturePlacement p, RoomManager rm)
        {
            var stillMissing = new List<string>();
            var toTry = new List<string>(missingLines);
            missingLines.Clear();
            foreach (string line in toTry)
            {
                if (!PlaceLine(line, p, rm, out bool pieceLine))
                {
                    missingLines.Add(line);
                    var parts = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                    stillMissing.Add(parts[0]);
                }
            }
            return stillMissing;
        }

        // Fetches the live design and applies it, counted in PendingDesigns
        // while it runs.
        static IEnumerator DesignFromFile(string key, FurniturePlacement p, RoomManager rm)
        {
            PendingDesigns++;
            try
            {
                yield return DesignFromFileInner(key, p, rm);
            }
            finally
            {
                PendingDesigns--;
            }
        }

        static IEnumerator DesignFromFileInner(string key, FurniturePlacement p, RoomManager rm)
        {
            // Read from where the viewer page itself is served from rather than a
            // location baked in here, so this never needs rebuilding for a
            // different domain.
            string baseUrl = Application.absoluteURL;
            int q = baseUrl.IndexOf('?');
            if (q >= 0) baseUrl = baseUrl.Substring(0, q);
            baseUrl = baseUrl.Substring(0, baseUrl.LastIndexOf('/') + 1) + "room_designs/";

            string url = baseUrl + key + ".txt?t=" + System.DateTime.UtcNow.Ticks;
            using var web = UnityEngine.Networking.UnityWebRequest.Get(url);
            web.timeout = 45;
            yield return web.SendWebRequest();

            // Without a live design file, the bundled copy is used.
            bool live = web.result == UnityEngine.Networking.UnityWebRequest.Result.Success && !string.IsNullOrEmpty(web.downloadHandler.text);
            PlaceDesign(key, live ? web.downloadHandler.text.Split('\n') : OfficialRoomDesigns.Get(key), p, rm);
        }

        static int P(FurniturePlacement placement, RoomManager roomManager, string itemId, int x, int y, int rotation)
        {
            FurnitureData data = FurnitureCatalog.Get(itemId);
            if (data == null)
            {
                Debug.LogWarning($"[DefaultRoomSetup] unknown item {itemId}");
                return 0;
            }
            var gridPos = new Vector2Int(x, y);

            if (data.id.StartsWith("ccc_carpet"))
            {
                // Carpet may overlap anything; it only has to lie on the floor.
                foreach (var cell in data.GetCells(rotation))
                {
                    if (!roomManager.IsValidCell(x + cell.x, y + cell.y))
                    {
                        Debug.Log($"[DefaultRoomSetup] could not place {itemId} at ({x},{y}): off the floor");
                        return 0;
                    }
                }
                var worldPos = new Vector2Int(x * 4, y * 4);
                placement.Place(data, worldPos, rotation, "default-room", "system");
                return 1;
            }

            // Never overwrite a piece the player may have arranged themselves --
            // a fresh login places this again.
            if (!placement.CanPlace(data, gridPos, rotation))
            {
                Debug.Log($"[DefaultRoomSetup] could not place {itemId} at ({x},{y}) rot {rotation}");
                return 0;
            }
            var pos = new Vector2Int(x * 4, y * 4);
            placement.Place(data, pos, rotation, "default-room", "system");
            return 1;
        }
    }
}
