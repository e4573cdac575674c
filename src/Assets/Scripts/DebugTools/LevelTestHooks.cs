/*
 * Answers text-command debug hooks whose names start with "level:", reading and changing the live
 * room and returning a JSON string or "true"/"false" through result. TryHandle strips the prefix
 * and branches on the rest: some commands report state (layout, players, stair and railing bounds,
 * furniture, pads, seats), others act on it (walking, sitting, moving pads, placing furniture,
 * hiding objects for tests). Several seat commands address seats by index into SeatList, so their
 * indices match those that "seats" reports. The "stage" hook keeps state between calls: "stage
 * mark" fills stageMarked, and a later bare "stage" hides what was marked.
 */
using System.Collections.Generic;
using System.Text;
using NorsaVia.Character;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Pets;
using NorsaVia.Player;
using NorsaVia.Room;
using UnityEngine;

namespace NorsaVia.DebugTools
{
    public static class LevelTestHooks
    {
        /// <summary>
        /// Linear scan of active placed furniture for the first one whose catalog id equals id;
        /// returns null when none matches. With duplicate ids, which one is returned is not defined
        /// because the search is unsorted.
        /// </summary>
        static FurnitureObject FindPlaced(string id)
        {
            foreach (FurnitureObject f in Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None))
                if (f.Data != null && f.Data.id == id) return f;
            return null;
        }
        /// <summary>
        /// Builds the list of sittable furniture, skipping entries with no Data.
        /// </summary>
        static List<FurnitureObject> SeatList()
        {
            List<FurnitureObject> all = new List<FurnitureObject>();
            foreach (FurnitureObject f in Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None))
                if (f.Data != null && f.Data.canSitOn) all.Add(f);
            // Sorting by instance ID gives a repeatable order, so an index taken from "seats"
            // still names the same seat in "sitoff", "sitidx" and "seatinfo", as long as no seat
            // is added or removed in between.
            all.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return all;
        }

        /// <summary>
        /// Returns false only when name is null or lacks the "level:" prefix, so the caller can try
        /// other handlers; every "level:" name returns true with result set, even when the command
        /// fails.
        /// </summary>
        public static bool TryHandle(string name, string value, out string result)
        {
            result = null;
            if (name == null || !name.StartsWith("level:")) return false;
            RoomManager rm = Object.FindFirstObjectByType<RoomManager>();
            PlayerController me = PlayerController.Local;
            // Every subcommand needs the room, so this error is returned before the name is
            // examined.
            if (rm == null) { result = "{\"error\":\"no room\"}"; return true; }
            // Removes the six-character prefix, e.g. "level:walk" becomes "walk".
            string sub = name.Substring(6);
            if (sub == "info")
            {
                StringBuilder sb = new StringBuilder("{\"layout\":\"" +
                    (rm.Layout != null ? rm.Layout.id : "") + "\"");
                if (me != null)
                {
                    // Reports the local player's grid cell, height to three decimals, the level of
                    // that cell and whether they are seated.
                    Vector2Int g = rm.WorldToGrid(me.transform.position);
                    sb.Append(",\"me\":{\"gx\":" + g.x + ",\"gy\":" + g.y
                        + ",\"y\":" + me.transform.position.y.ToString("F3")
                        + ",\"level\":" + rm.LevelOf(g)
                        + ",\"sitting\":" + (me.IsSitting ? "true" : "false") + "}");
                }
                sb.Append(",\"others\":[");
                bool first = true;
                RemotePlayer[] rps = Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None);
                for (int i = 0; i < rps.Length; i++)
                {
                    RemotePlayer r = rps[i];
                    Vector2Int g = rm.WorldToGrid(r.transform.position);
                    if (!first) sb.Append(',');
                    first = false;
                    // Display names are inserted into the JSON as they are, with no escaping.
                    sb.Append("{\"name\":\"" + r.DisplayName + "\",\"gx\":" + g.x + ",\"gy\":" + g.y
                        + ",\"y\":" + r.transform.position.y.ToString("F3") + "}");
                }
                sb.Append("],\"parts\":[");
                first = true;
                // Stair and railing parts with their world bounds.
                Transform[] parts = rm.GetComponentsInChildren<Transform>();
                for (int i = 0; i < parts.Length; i++)
                {
                    Transform t = parts[i];
                    // Only transforms whose names start with these two prefixes are reported; the
                    // others are skipped.
                    if (!t.name.StartsWith("Stairway_") && !t.name.StartsWith("Railing_")) continue;
                    Renderer[] rs = t.GetComponentsInChildren<Renderer>();
                    if (rs.Length == 0) continue;
                    // Starts the box from the first renderer and grows it over all of them, so it
                    // covers the whole part including its children.
                    Bounds b = rs[0].bounds;
                    foreach (Renderer r in rs) b.Encapsulate(r.bounds);
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"n\":\"" + t.name + "\",\"pos\":\"" + t.position.ToString("F2")
                        + "\",\"min\":\"" + b.min.ToString("F2") + "\",\"max\":\"" + b.max.ToString("F2") + "\"}");
                }
                sb.Append("],\"furn\":[");
                first = true;
                FurnitureObject[] fos = Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None);
                for (int i = 0; i < fos.Length; i++)
                {
                    FurnitureObject f = fos[i];
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append("{\"id\":\"" + f.Data.id + "\",\"pos\":\""
                        + f.transform.position.ToString("F2") + "\"}");
                }
                sb.Append("]}");
                result = sb.ToString();
                return true;
            }
            // "gx,gy" becomes the on-screen pixel of that grid cell's world position.
            if (sub == "screen")
            {
                string[] q = (value ?? "").Split(',');
                Camera cam = Camera.main;
                int sx, sy;
                if (cam == null || q.Length != 2
                    || !int.TryParse(q[0], out sx) || !int.TryParse(q[1], out sy))
                {
                    result = "{\"error\":\"bad\"}";
                    return true;
                }
                Vector3 sp = cam.WorldToScreenPoint(rm.GridToWorld(sx, sy));
                // Unity screen coordinates count y up from the bottom, so y is flipped to count
                // down from the top.
                result = "{\"x\":" + sp.x.ToString("F0") + ",\"y\":" + (Screen.height - sp.y).ToString("F0") + "}";
                return true;
            }
            if (sub == "ray")
            {
                string[] q = (value ?? "").Split(',');
                Camera cam = Camera.main;
                float rx, ry;
                if (cam == null || q.Length != 2
                    || !float.TryParse(q[0], out rx) || !float.TryParse(q[1], out ry))
                {
                    result = "{\"error\":\"bad\"}";
                    return true;
                }
                // Takes a top-down pixel, flips it back to Unity's bottom-up y and casts it
                // through the camera, the inverse of the "screen" hook.
                Ray ray = cam.ScreenPointToRay(new Vector3(rx, Screen.height - ry, 0f));
                Vector3 hit;
                bool ok = rm.RayToFloor(ray, out hit);
                // Cell, height and validity are reported whether or not the ray hit the floor; the
                // "hit" field tells which.
                Vector2Int g = rm.WorldToGrid(hit);
                result = "{\"hit\":" + (ok ? "true" : "false")
                    + ",\"gx\":" + g.x + ",\"gy\":" + g.y
                    + ",\"y\":" + hit.y.ToString("F2")
                    + ",\"valid\":" + (rm.IsValidCell(g.x, g.y) ? "true" : "false") + "}";
                return true;
            }
            if (sub == "walk")
            {
                string[] q = (value ?? "").Split(',');
                if (me == null || q.Length != 2) { result = "false"; return true; }
                int sx, sy;
                if (!int.TryParse(q[0], out sx) || !int.TryParse(q[1], out sy)) { result = "false"; return true; }
                // A seated player is stood up first, so the walk request starts from a standing
                // state.
                if (me.IsSitting) me.StandUp();
                result = me.TryWalkTo(rm.GridToWorld(sx, sy)) ? "true" : "false";
                return true;
            }
            if (sub == "pads")
            {
                LevelTeleporter pads = rm.Pads;
                if (pads == null) { result = "{\"pads\":[]}"; return true; }
                StringBuilder sb = new StringBuilder("{\"moving\":" + (pads.IsMoving ? "true" : "false")
                    + ",\"traveling\":" + (pads.IsTraveling ? "true" : "false")
                    + ",\"route\":" + (pads.HasRoute ? "true" : "false")
                    + ",\"canMove\":" + (pads.CanMovePads ? "true" : "false") + ",\"pads\":[");
                // Each pad gives its grid cell and the centre of its on-screen tag.
                for (int i = 0; i < pads.Cells.Count; i++)
                {
                    Vector2Int p = pads.Cells[i];
                    // Tag centre in screen space, y down.
                    UnityEngine.Rect r = pads.TagRect(i);
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"gx\":" + p.x + ",\"gy\":" + p.y
                        + ",\"tagX\":" + (r.x + r.width * 0.5f).ToString("F0")
                        + ",\"tagY\":" + (Screen.height - (r.y + r.height * 0.5f)).ToString("F0")
                        + ",\"tag\":" + (r.width > 1f ? "true" : "false") + "}");
                }
                result = sb.Append("]}").ToString();
                return true;
            }
            if (sub == "padmove")
            {
                // 'id,gx,gy' -> validate the move, then commit it.
                string[] q = (value ?? "").Split(',');
                int gx, gy, id;
                if (rm.Pads == null || q.Length != 3
                    || !int.TryParse(q[0], out id) || !int.TryParse(q[1], out gx) || !int.TryParse(q[2], out gy))
                {
                    result = "{\"error\":\"bad\"}";
                    return true;
                }
                // MoveError returns null for an allowed move; any other string is returned as the
                // error text and nothing is committed.
                string why = rm.Pads.MoveError(id, new Vector2Int(gx, gy));
                if (why != null) { result = "{\"error\":\"" + why + "\"}"; return true; }
                rm.Pads.CommitMove(id, new Vector2Int(gx, gy));
                result = "{\"ok\":true}";
                return true;
            }
            if (sub == "padreload")
            {
                // When the room has no pads this does nothing and still reports ok.
                rm.Pads?.Reload();
                result = "{\"ok\":true}";
                return true;
            }
            if (sub == "sit")
            {
                // value is the catalog id of placed furniture; the player walks to the first match
                // and sits.
                FurnitureObject seat = FindPlaced(value);
                if (seat == null || me == null) { result = "{\"error\":\"no seat or player\"}"; return true; }
                me.WalkToAndSit(seat);
                result = "{\"ok\":true}";
                return true;
            }
            if (sub == "stage")
            {
                // Test set-dressing. 'mark' records the furniture present right
                // now, by InstanceID, and hides nothing; the bare call hides the
                // marked furniture, every character model except the local
                // player's, and every pet.
                if (value == "mark")
                {
                    // Each mark replaces the previous set instead of adding to it.
                    stageMarked.Clear();
                    FurnitureObject[] marked = Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None);
                    for (int i = 0; i < marked.Length; i++) stageMarked.Add(marked[i].GetInstanceID());
                    result = "{\"marked\":" + stageMarked.Count + "}";
                    return true;
                }

                // n counts deactivated furniture objects, hidden character models and hidden pet
                // renderers one by one; e.g. two marked pieces, three other characters and one pet
                // with four renderers give 9.
                int n = 0;

                FurnitureObject[] fos = Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None);
                for (int i = 0; i < fos.Length; i++)
                {
                    FurnitureObject f = fos[i];
                    if (stageMarked.Contains(f.GetInstanceID()))
                    {
                        // Furniture is deactivated rather than hidden by renderer; deactivated
                        // objects no longer show up in the FindObjectsByType searches of the other
                        // hooks, such as "info" and "seats".
                        f.gameObject.SetActive(false);
                        n++;
                    }
                }

                Character3DDirect[] models = Object.FindObjectsByType<Character3DDirect>(FindObjectsSortMode.None);
                for (int i = 0; i < models.Length; i++)
                {
                    Character3DDirect c = models[i];
                    // Skips the model that belongs to the local player; other models keep their
                    // GameObjects active and only stop rendering.
                    if (me != null && c.GetComponentInParent<PlayerController>() == me) continue;
                    foreach (Renderer r in c.GetComponentsInChildren<Renderer>())
                        r.enabled = false;
                    n++;
                }

                PetActor[] pets = Object.FindObjectsByType<PetActor>(FindObjectsSortMode.None);
                for (int i = 0; i < pets.Length; i++)
                {
                    foreach (Renderer r in pets[i].GetComponentsInChildren<Renderer>())
                    {
                        r.enabled = false;
                        n++;
                    }
                }

                result = "{\"hidden\":" + n + "}";
                return true;
            }
            if (sub == "seats")
            {
                // i,id,rot,x,y (screen, y flipped to top-down) for every
                // sittable in the room.
                Camera cam = Camera.main;
                StringBuilder sb = new StringBuilder("[");
                List<FurnitureObject> seats = SeatList();
                for (int i = 0; i < seats.Count; i++)
                {
                    FurnitureObject f = seats[i];
                    // Without a main camera every seat reports x 0 and y equal to the screen
                    // height.
                    Vector3 sp = cam != null ? cam.WorldToScreenPoint(f.GetSitPosition()) : Vector3.zero;
                    if (i > 0) sb.Append(',');
                    sb.Append("{\"i\":" + i + ",\"id\":\"" + f.Data.id + "\",\"rot\":" + f.Rotation
                        + ",\"x\":" + sp.x.ToString("F0") + ",\"y\":" + (Screen.height - sp.y).ToString("F0") + "}");
                }
                result = sb.Append(']').ToString();
                return true;
            }
            if (sub == "sitoff")
            {
                // 'i,x,y,z' -> overwrite one sittable's sit offset at runtime.
                string[] q = (value ?? "").Split(',');
                List<FurnitureObject> seats = SeatList();
                int i;
                // The index must fall inside the current seat list, and exactly three offset
                // values must follow it.
                if (q.Length != 4 || !int.TryParse(q[0], out i) || i < 0 || i >= seats.Count)
                { result = "{\"error\":\"bad\"}"; return true; }
                // Invariant culture makes "0.25" parse with a dot on any system locale.
                System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                seats[i].Data.sitOffset = new Vector3(
                    float.Parse(q[1], inv), float.Parse(q[2], inv), float.Parse(q[3], inv));
                result = "{\"ok\":true}";
                return true;
            }
            if (sub == "sitidx")
            {
                List<FurnitureObject> seats = SeatList();
                int i;
                if (me == null || !int.TryParse(value, out i) || i < 0 || i >= seats.Count)
                { result = "{\"error\":\"bad\"}"; return true; }
                // Picks a seat by its position in SeatList, the same index that "seats" reports.
                me.WalkToAndSit(seats[i]);
                result = "{\"ok\":true}";
                return true;
            }
            if (sub == "seatinfo")
            {
                // Seat geometry next to where the player actually is.
                List<FurnitureObject> seats = SeatList();
                int i;
                // value counts as a seat index when it parses and is in range, otherwise as a
                // furniture id; with five seats "2" picks seats[2], and a name is looked up with
                // FindPlaced.
                FurnitureObject seat = int.TryParse(value, out i) && i >= 0 && i < seats.Count
                    ? seats[i] : FindPlaced(value);
                if (seat == null || me == null)
                { result = "{\"error\":\"no seat or player\"}"; return true; }
                Renderer[] sr = seat.GetComponentsInChildren<Renderer>();
                // With no renderers the bounds shrink to a zero-size box at the seat's position.
                Bounds sb = sr.Length > 0 ? sr[0].bounds : new Bounds(seat.transform.position, Vector3.zero);
                foreach (Renderer r in sr) sb.Encapsulate(r.bounds);
                Renderer[] pr = me.GetComponentsInChildren<Renderer>();
                Bounds pb = pr.Length > 0 ? pr[0].bounds : new Bounds(me.transform.position, Vector3.zero);
                foreach (Renderer r in pr) pb.Encapsulate(r.bounds);
                // Lowest skinned point of the body, plus pelvis/foot/head bone heights.
                string ext = "";
                SkinnedMeshRenderer[] skins = me.GetComponentsInChildren<SkinnedMeshRenderer>();
                if (skins.Length > 0)
                {
                    // Lowest point over all of the player's skinned meshes, not only the first
                    // one.
                    float minY = float.MaxValue;
                    foreach (SkinnedMeshRenderer sk in skins) minY = Mathf.Min(minY, sk.bounds.min.y);
                    ext = ",\"bodyMinY\":" + minY.ToString("F3");
                    // Bone heights come only from the first skinned mesh, with names matched
                    // case-insensitively.
                    Transform[] tfs = skins[0].bones;
                    for (int j = 0; j < tfs.Length; j++)
                    {
                        Transform t = tfs[j];
                        if (t == null) continue;
                        string n = t.name.ToLowerInvariant();
                        if (n.Contains("pelvis") || n.Contains("foot") || n.Contains("head"))
                            ext += ",\"" + t.name + "\":" + t.position.y.ToString("F3");
                    }
                }
                // Scales of the player root and of the character's model root.
                Transform model = me.GetComponentInChildren<Character.Character3DDirect>()?.ModelRoot;
                // Reports "-" for the model scale when the player has no character model
                // component.
                ext += ",\"rootScale\":\"" + me.transform.lossyScale.ToString("F2") + "\""
                    + ",\"modelScale\":\"" + (model != null ? model.lossyScale.ToString("F2") : "-") + "\"";
                result = "{\"sitting\":" + (me.IsSitting ? "true" : "false")
                    + ",\"seatPos\":\"" + seat.transform.position.ToString("F3") + "\""
                    + ",\"sitAnchor\":\"" + seat.GetSitPosition().ToString("F3") + "\""
                    + ",\"seatBounds\":\"" + sb.min.ToString("F3") + " .. " + sb.max.ToString("F3") + "\""
                    + ",\"player\":\"" + me.transform.position.ToString("F3") + "\"" + ext + "}";
                return true;
            }
            if (sub == "place")
            {
                // 'id,gx,gy(,rot)': validate, then commit through the real
                // placement path. The commit grid is 4 per room cell.
                string[] q = (value ?? "").Split(',');
                FurniturePlacement fp = Object.FindFirstObjectByType<FurniturePlacement>();
                // The catalog is looked up only when at least three values were given, so shorter
                // input ends as "bad".
                FurnitureData d = q.Length >= 3 ? FurnitureCatalog.Get(q[0]) : null;
                int gx, gy;
                if (fp == null || d == null
                    || !int.TryParse(q[1], out gx) || !int.TryParse(q[2], out gy))
                { result = "{\"error\":\"bad\"}"; return true; }
                int rot;
                // Rotation falls back to 0 when the fourth value is missing or does not parse.
                rot = q.Length > 3 && int.TryParse(q[3], out rot) ? rot : 0;
                // Validation takes room-cell coordinates; the commit below takes them multiplied
                // by four, e.g. cell (3,5) is placed at (12,20).
                string why = fp.PlacementError(d, new Vector2Int(gx, gy), rot);
                if (why != null) { result = "{\"error\":\"" + why + "\"}"; return true; }
                fp.PlaceColoured(d, new Vector2Int(gx * 4, gy * 4), rot, "default-room", "system", null, null);
                result = "{\"ok\":true}";
                return true;
            }

            // Any other subcommand under the prefix still counts as handled and returns this
            // error.
            result = "{\"error\":\"unknown level hook\"}";
            return true;
        }

        // Furniture marked by 'stage mark', keyed by InstanceID.
        static readonly HashSet<int> stageMarked = new HashSet<int>();
    }
}
