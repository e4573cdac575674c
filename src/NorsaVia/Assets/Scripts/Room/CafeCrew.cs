/*
 * Builds a deterministic crew of staff and animals for a room, but only when the room's owner id
 * has the official prefix. Populate clears the previous crew, records which cells furniture
 * blocks, sorts the placed furniture into counters, tables, shelves and seats, and then spawns
 * staff and animals in order. Each spawn claims its cell in a shared set so that later picks avoid
 * it. Every choice of name, seat, cell and colour comes from a hash of the owner id, so the same
 * room and layout give the same crew each time. The static Staff and Animals lists hold the crew
 * until Clear or the next Populate, and solidCells keeps its blocked cells until the next
 * Populate.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// The crew your cafe HIRES: staff and animals that live ON the floor. They are only ever
    /// present in <c>norsavia-official-*</c> rooms. The furniture on the floor decides
    /// who works there, and the room's floor size decides how many. Each animal carries a
    /// little hover plate with its name.
    /// </summary>
    public static class CafeCrew
    {
        /// <summary>
        /// Owner ids that begin with this prefix mark a room as official.
        /// </summary>
        public const string OfficialPrefix = "norsavia-official-";

        public static bool IsOfficialOwner(string ownerId)
            => ownerId != null && ownerId.StartsWith(OfficialPrefix);

        public static bool IsOfficial(RoomData room)
            => room != null && IsOfficialOwner(room.owner_id);

        /// <summary>
        /// Who works here. A counter means a barista, otherwise a tidier runs the floor.
        /// One seat adds a reader and a second seat adds a sipper. A room with a counter
        /// also gets a tidier. The floor size decides how many is too many.
        /// </summary>
        public static List<Role> RolesFor(int floorCells, bool hasCounter, int seats)
        {
            // The first role always goes in, so even with no counter and no seats the result holds
            // one Tidier.
            var list = new List<Role>();
            list.Add(hasCounter ? Role.Barista : Role.Tidier);
            if (seats >= 1) list.Add(Role.Reader);
            if (seats >= 2) list.Add(Role.Sipper);
            if (hasCounter) list.Add(Role.Tidier);
            // The floor size decides how many are too many: a snug floor runs with a smaller
            // team, and a big one brims.
            int cap = floorCells >= 150 ? 3 : 2;
            // Trimming keeps the earliest entries. For example, a counter with two seats drafts
            // Barista, Reader, Sipper, Tidier, and a 120-cell floor (cap 2) keeps only Barista and
            // Reader.
            if (list.Count > cap) list.RemoveRange(cap, list.Count - cap);
            return list;
        }

        public static void Populate(RoomData room, RoomManager rm, NorsaVia.Furniture.FurniturePlacement fp)
        {
            // Clearing first means a call for a non-official room, or one with a null manager or
            // placement, still removes any crew left from an earlier room.
            Clear();
            if (!IsOfficial(room) || rm == null || fp == null) return;
            // The blocked-cell set must be filled before any Standable, Solid or Uncovered check
            // below reads it.
            BuildSolidCells(fp);

            string owner = room.owner_id;
            // StableHash never returns a negative number, so this seed and the values derived from
            // it stay non-negative when used with modulo as list indices.
            int seed = StableHash(owner);

            // ---- inventory: what's on the floor decides who works ----
            var counters = new List<NorsaVia.Furniture.FurnitureObject>();
            var tables = new List<NorsaVia.Furniture.FurnitureObject>();
            var shelves = new List<NorsaVia.Furniture.FurnitureObject>();
            var seats = new List<(NorsaVia.Furniture.FurnitureObject fu, int idx)>();   // every chair/sofa/stool seat
            bool hasCat = false;
            foreach (var fu in fp.PlacedFurniture)
            {
                // Because of the else-if chain, a piece of furniture lands in at most one of
                // counters, tables or shelves, while the cat and seat checks below run for every
                // item.
                if (fu == null || fu.Data == null || fu.Data.id == null) continue;
                string fid = fu.Data.id;
                // "counter_flap" is excluded, so a room whose only counter piece is the flap
                // drafts a Tidier rather than a Barista.
                if (fid.StartsWith("counter_") && fid != "counter_flap") { counters.Add(fu); }
                else if (fid.Contains("table") && fu.Data.isPlacementSurface) { tables.Add(fu); }
                else if (fid.Contains("shelf") && fu.Data.mountType != NorsaVia.Furniture.FurnitureMountType.Wall) { shelves.Add(fu); }
                if (fid.StartsWith("ccc_cat_")) hasCat = true;
                // Each seat index of a sofa, chair or bar stool becomes its own entry, so a
                // three-seat sofa counts as three seats in the draft.
                if (fu.Data.canSitOn && (fu.Data.sitType == NorsaVia.Furniture.SitType.Sofa || fu.Data.sitType == NorsaVia.Furniture.SitType.Chair || fu.Data.sitType == NorsaVia.Furniture.SitType.BarStool))
                    for (int k = 0; k < fu.SeatCount; k++) seats.Add((fu, k));
            }
            // Sorting by grid x, then y, then seat index makes the seat order, and so the jitter
            // in PickSeat, independent of the order in PlacedFurniture.
            seats.Sort((a, b) => { var pa = a.fu.GridPosition; var pb = b.fu.GridPosition; if (pa.x != pb.x) return pa.x.CompareTo(pb.x); if (pa.y != pb.y) return pa.y.CompareTo(pb.y); return a.idx.CompareTo(b.idx); });

            int cells = 0;
            // Floor size is the count of valid cells inside a 40 by 40 square starting at 0,0. The
            // 150-cell limit in RolesFor and for the animals compares against this count.
            for (int x = 0; x < 40; x++) for (int y = 0; y < 40; y++) if (rm.IsValidCell(x, y)) cells++;
            var draft = RolesFor(cells, counters.Count > 0, seats.Count);

            var used = new HashSet<(NorsaVia.Furniture.FurnitureObject, int)>();
            var occupied = new HashSet<string>();
            var alsoUsed = new HashSet<Vector2Int>();    // stand cells already claimed
            int ni = 0;
            foreach (var role in draft)
            {
                string name = null;
                // The name index probes forward from (seed/7 + ni*3). For example, seed/7 = 12
                // gives index 2 for the first hire and 5 for the second. Names already taken are
                // stepped over, and with ten names and at most three roles a free one is always
                // found.
                for (int a = 0; a < StaffNames.Length && name == null; a++)
                {
                    string n = StaffNames[(seed / 7 + ni * 3 + a) % StaffNames.Length];
                    if (occupied.Add(n)) name = n;
                }
                // Each hire's look seed hashes the owner together with the name, so the same hire
                // looks the same whenever this room is populated again.
                int look = StableHash(owner + "/" + name);

                if (role == Role.Reader || role == Role.Sipper)
                {
                    var seat = PickSeat(role, seats, used, tables, counters, shelves, rm, look);
                    // A hire with no free seat is skipped. ni still advances, so the naming
                    // offsets of later hires stay the same whether or not this one spawns.
                    if (seat.fu == null) { ni++; continue; }
                    used.Add(seat);
                    Vector2Int cell = rm.WorldToGrid(seat.fu.GetSitPosition(seat.idx));
                    // The seat's cell is claimed so that stand cells and animal cells picked later
                    // do not land on it.
                    alsoUsed.Add(cell);
                    Spawn(rm, fp, role, name, look, seat.fu, seat.idx, cell);
                }
                else
                {
                    var anchorsForRole = role == Role.Barista ? counters : tables;
                    // A Barista stands by counters and a Tidier by tables, and each falls back to
                    // the other list. When both lists are empty, PickStandCell finds no candidates
                    // and the hire is skipped.
                    if (anchorsForRole.Count == 0)
                        anchorsForRole = tables.Count > 0 ? tables : counters;
                    var cell = PickStandCell(rm, fp, anchorsForRole, alsoUsed, look);
                    if (cell == null) { ni++; continue; }
                    alsoUsed.Add(cell.Value);
                    Spawn(rm, fp, role, name, look, null, 0, cell.Value);
                }
                ni++;
            }

            var catName = CatNames[(seed / 11) % CatNames.Length];
            var dogName = DogNames[(seed / 13) % DogNames.Length];

            bool afterBig = cells >= 150;                // big floor → both animals
            // The cat comes first whenever a cat item sits on the floor. Otherwise the lowest bit
            // of the seed picks the cat or the dog.
            bool catFirst = hasCat || (seed & 1) == 0;   // some rooms pull the cat, some the dog
            var kinds = new List<string>(); kinds.Add(catFirst ? "cat" : "dog"); if (afterBig) kinds.Add(catFirst ? "dog" : "cat");
            foreach (string kind in kinds)
            {
                // The cat searches around cat furniture, while the dog (prefix null) searches
                // around the room centre. The +5 and +9 offsets give the two kinds different
                // tie-breaking jitter.
                var apos = PickAnimalCell(rm, fp, kind == "cat" ? "ccc_cat_" : null, alsoUsed, seed + (kind == "cat" ? 5 : 9));
                if (apos == null) { continue; }
                alsoUsed.Add(apos.Value);
                string nm = kind == "cat" ? catName : dogName;
                var colours = NorsaVia.Pets.PetState.ColoursOf(kind);
                var colour = colours[(seed / 17 + (kind == "cat" ? 1 : 3)) % colours.Length];
                // The pet is keyed by the room id, or by the owner id when the room id is null.
                var pet = NorsaVia.Pets.PetActor.SpawnCafe(room.id ?? owner, kind, colour, nm, rm.GridToWorld(apos.Value.x, apos.Value.y), kind == "cat" ? "The cafe's cat" : "The cafe's dog");
                if (pet != null)
                {
                    // Only pets that actually spawned are recorded and tagged, so Animals may hold
                    // fewer entries than kinds.
                    Animals.Add(pet);
                    CafeTag.Attach(pet.transform, nm + " · cafe " + kind, null, 1.0f);
                }
            }
        }

        private static void Spawn(RoomManager rm, NorsaVia.Furniture.FurniturePlacement fp, Role role, string name, int look, NorsaVia.Furniture.FurnitureObject seat, int seatIndex, Vector2Int cell)
        {
            var go = new GameObject("CafeStaff_" + name);
            // The staff object starts at the centre of its grid cell. Init then gets the role, the
            // look seed and the seat or stand cell it keeps.
            go.transform.position = rm.GridToWorld(cell.x, cell.y);
            var s = go.AddComponent<CafeStaff>();
            s.Init(role, name, look, rm, fp, seat, seatIndex, cell);
            Staff.Add(s);
        }

        private static void BuildSolidCells(NorsaVia.Furniture.FurniturePlacement fp)
        {
            solidCells.Clear();
            foreach (var fu in fp.PlacedFurniture)
            {
                if (fu == null || fu.Data == null) continue;
                // Walk-over and wall-mounted pieces never block a cell, so a floor cell under a
                // wall shelf still counts as open.
                if (fu.Data.canWalkOver || fu.Data.mountType == NorsaVia.Furniture.FurnitureMountType.Wall) continue;
                foreach (var c in fu.GetOccupiedCells()) solidCells.Add(c);
            }
        }

        /// <summary>Is that cell covered by a counter/table/shelf/etc?</summary>
        public static bool Solid(Vector2Int c) { return solidCells.Contains(c); }
        /// <remarks>Standing cells must belong to the floor: a valid cell, nothing covering it,
        ///  not the door, not already claimed and not a seat.</remarks>
        private static bool Standable(RoomManager rm, NorsaVia.Furniture.FurniturePlacement fp, Vector2Int c, HashSet<Vector2Int> used)
        {
            if (!rm.IsValidCell(c.x, c.y)) return false;
            if (Solid(c)) return false;
            if (c == rm.DoorCell || c == rm.DoorFrontCell) return false;
            if (used != null && used.Contains(c)) return false;
            // A cell holding a seat is left for seated hires, even if that seat is still free.
            if (fp.FindSeatAtCell(c) != null) return false;
            return true;
        }

        /// <summary>A cell is uncovered when nothing solid stands just north or just west of it.</summary>
        public static bool Uncovered(RoomManager rm, NorsaVia.Furniture.FurniturePlacement fp, Vector2Int c)
        {
            // Both checks read solidCells, so this result depends on the blocked cells recorded by
            // the most recent Populate.
            return !Solid(new Vector2Int(c.x, c.y + 1)) && !Solid(new Vector2Int(c.x - 1, c.y));
        }

        public static Vector2Int? PickStandCell(RoomManager rm, NorsaVia.Furniture.FurniturePlacement fp, List<NorsaVia.Furniture.FurnitureObject> anchors, HashSet<Vector2Int> used, int seed)
        {
            var cand = new List<Vector2Int>();
            // Ring 2 is searched only when ring 1 gave no candidates. It covers the full 5 by 5
            // square around each occupied cell, and because seen is reset, the ring-1 cells are
            // tested again too.
            for (int r = 1; r <= 2 && cand.Count == 0; r++)
            {
                // Anchors touch each other (two tables, side by side): a plain ring
                // around each would list every shared cell twice.
                var seen = new HashSet<Vector2Int>();
                foreach (var anchor in anchors)
                foreach (var c in anchor.GetOccupiedCells())
                    for (int dx = -r; dx <= r; dx++)
                        for (int dy = -r; dy <= r; dy++)
                        {
                            if (r == 1 && dx != 0 && dy != 0) continue;   // ring 1 is the four neighbours
                            if (dx == 0 && dy == 0) continue;
                            var p = c + new Vector2Int(dx, dy);
                            if (!seen.Add(p)) continue;
                            if (Standable(rm, fp, p, used) && Uncovered(rm, fp, p)) cand.Add(p);
                        }
            }
            if (cand.Count == 0) return null;
            // Sorting makes the pick depend only on the seed and the set of cells. For example,
            // three candidates with seed 10 give index 1.
            cand.Sort((a, b) => { if (a.x != b.x) return a.x.CompareTo(b.x); return a.y.CompareTo(b.y); });
            return cand[seed % cand.Count];
        }

        private static (NorsaVia.Furniture.FurnitureObject fu, int idx) PickSeat(Role role, List<(NorsaVia.Furniture.FurnitureObject, int)> seats, HashSet<(NorsaVia.Furniture.FurnitureObject, int)> used, List<NorsaVia.Furniture.FurnitureObject> tables, List<NorsaVia.Furniture.FurnitureObject> counters, List<NorsaVia.Furniture.FurnitureObject> shelves, RoomManager rm, int seed)
        {
            // Preference: reader near shelves, sipper near tables, anywhere otherwise.
            var prefer = role == Role.Reader ? shelves : tables;
            // When the preferred list is empty, a Reader falls back to tables and a Sipper to
            // counters. If the fallback is empty too, nearest stays 0 and only the jitter ranks
            // the seats.
            if (prefer.Count == 0) prefer = role == Role.Reader ? tables : counters;
            (NorsaVia.Furniture.FurnitureObject, int) best = (null, 0);
            float bd = float.MaxValue;
            for (int i = 0; i < seats.Count; i++)
            {
                var s = seats[i];
                if (used.Contains(s)) continue;
                var st = s.Item1.Data.sitType;
                // Readers never take bar stools, and Sippers never take a sofa that has more than
                // one seat.
                if (role == Role.Reader && st == NorsaVia.Furniture.SitType.BarStool) continue;
                if (role == Role.Sipper && st == NorsaVia.Furniture.SitType.Sofa && s.Item1.SeatCount > 1) continue;
                Vector2Int p = rm.WorldToGrid(s.Item1.GetSitPosition(s.Item2));
                if (p == rm.DoorCell || p == rm.DoorFrontCell) continue;
                float nearest = 0f;
                if (prefer.Count > 0)
                {
                    nearest = float.MaxValue;
                    foreach (var pt in prefer)
                        nearest = Mathf.Min(nearest, (pt.transform.position - s.Item1.transform.position).sqrMagnitude);
                }
                // Jitter takes two seed bits at shift (i mod 8), giving 0 to 3 times 0.37. For
                // example, seed 6 with i = 1 gives (6>>1)&3 = 3, adding 1.11, which can outrank a
                // seat that is slightly nearer. The i*0.0001 term breaks exact ties in favour of
                // the earlier seat.
                float cost = nearest + ((seed >> (i & 7)) & 3) * 0.37f + i * 0.0001f;
                if (cost < bd) { bd = cost; best = s; }
            }
            // When every seat is used or excluded, the result is (null, 0), and the caller checks
            // for that null.
            return best;
        }

        private static Vector2Int? PickAnimalCell(RoomManager rm, NorsaVia.Furniture.FurniturePlacement fp, string nearIdPrefix, HashSet<Vector2Int> used, int seed)
        {
            var anchors = new List<Vector2Int>();
            if (nearIdPrefix != null)
                foreach (var fu in fp.PlacedFurniture)
                    if (fu != null && fu.Data != null && fu.Data.id != null && fu.Data.id.StartsWith(nearIdPrefix)) anchors.Add(fu.GridPosition);
            anchors.Sort((a, b) => { if (a.x != b.x) return a.x.CompareTo(b.x); return a.y.CompareTo(b.y); });
            // With several matching anchors, they are sorted so that seed modulo the count picks
            // the same one each time.
            var around = anchors.Count > 0 ? anchors[seed % anchors.Count] : rm.WorldToGrid(rm.RoomCenter);

            // Search around the anchor, first keeping a two-cell gap to everyone already
            // placed, then with no gap at all.
            for (int gap = 2; gap >= 0; gap -= 2)
            {
                Vector2Int? best = null; float bestD = float.MaxValue;
                for (int x = around.x - 5; x <= around.x + 5; x++)
                    for (int y = around.y - 5; y <= around.y + 5; y++)
                    {
                        var c = new Vector2Int(x, y);
                        if (!Standable(rm, fp, c, used)) continue;
                        bool crowded = false;
                        foreach (var u in used) if (Mathf.Max(Mathf.Abs(u.x - c.x), Mathf.Abs(u.y - c.y)) <= gap) { crowded = true; break; }
                        if (crowded) continue;
                        // Squared distances are whole numbers and the jitter is at most 0.3, so
                        // the jitter only reorders cells that are equally far from the anchor.
                        float cost = (c - around).sqrMagnitude + ((x * 31 + y * 17 + seed) & 3) * 0.1f;
                        if (cost < bestD) { bestD = cost; best = c; }
                    }
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>
        /// Populate fills these shared lists and Clear destroys and empties them. Describe reads
        /// them.
        /// </summary>
        public static readonly List<CafeStaff> Staff = new List<CafeStaff>();
        public static readonly List<NorsaVia.Pets.PetActor> Animals = new List<NorsaVia.Pets.PetActor>();

        static readonly string[] StaffNames = { "Mia", "Leo", "Nora", "Sam", "Ivy", "Theo", "June", "Otis", "Ada", "Finn" };
        static readonly string[] CatNames = { "Pepper", "Biscuit", "Mochi", "Olive" };
        static readonly string[] DogNames = { "Waffles", "Maple", "Bean", "Rusty" };
        /// <summary>
        /// Filled by BuildSolidCells. Clear does not reset it, so Solid keeps answering for the
        /// last populated room.
        /// </summary>
        static readonly HashSet<Vector2Int> solidCells = new HashSet<Vector2Int>();

        /// <summary>Who you hire.</summary>
        public enum Role
        {
            Barista,    // behind the counter
            Tidier,     // out across the floor collecting cups
            Reader,     // in a seat near a shelf (or a table) with a book
            Sipper,     // in a sofa/chair near a table with a coffee
        }

        // ---- the crew card: who's doing what ----------
        // One line per crew member and animal: role, name, cell and posture.
        public static string Describe(RoomManager rm)
        {
            var sb = new StringBuilder();
            foreach (var s in Staff)
            {
                if (s == null) continue;
                var c = rm != null ? rm.WorldToGrid(s.transform.position) : Vector2Int.zero;
                // Each line is pipe-separated: role, name, grid x, grid y, and "seated" or "up".
                // When rm is null, every position reads as 0,0.
                sb.Append(s.RoleName + "|" + s.StaffName + "|" + c.x + "|" + c.y + "|" + (s.IsSeated ? "seated" : "up") + "\n");
            }
            foreach (var a in Animals)
            {
                if (a == null) continue;
                var c = rm != null ? rm.WorldToGrid(a.transform.position) : Vector2Int.zero;
                // Animal lines put the kind in brackets after the name and end with an empty
                // posture field.
                sb.Append("animal|" + a.PetName + " (" + a.Kind + ")|" + c.x + "|" + c.y + "|\n");
            }
            return sb.ToString();
        }

        static void Kill(GameObject go)
        {
            if (go == null) return;
            // Destroy is deferred to the end of the frame and works only in play mode, so edit
            // mode needs DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(go);
            else Object.DestroyImmediate(go);
        }

        public static int StableHash(string v)
        {
            unchecked
            {
                // This is 32-bit FNV-1a over the UTF-16 code units, with a null string hashed like
                // an empty one. Masking with 0x7fffffff clears the sign bit so that callers can
                // use the result as a modulo operand.
                uint h = 2166136261;
                var s = v ?? "";
                for (int i = 0; i < s.Length; i++) h = (h ^ s[i]) * 16777619u;
                return (int)(h & 0x7fffffff);
            }
        }

        public static void Clear()
        {
            // Entries already destroyed elsewhere compare equal to null and are skipped, but the
            // lists are still emptied afterwards.
            for (int i = Staff.Count - 1; i >= 0; i--) if (Staff[i] != null) Kill(Staff[i].gameObject);
            Staff.Clear();
            for (int i = Animals.Count - 1; i >= 0; i--) if (Animals[i] != null) Kill(Animals[i].gameObject);
            Animals.Clear();
        }

        // shows a card through the scene's toast UI
        public static void ShowCard(string title, string subtitle)
        {
            // If the scene has no toast UI, the card is silently dropped.
            var toast = Object.FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>();
            if (toast != null) toast.ShowToast("bean", title, subtitle, NorsaVia.UI.GlassKit.Amber);
        }
    }
}
