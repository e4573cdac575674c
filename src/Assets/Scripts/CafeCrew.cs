using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// A staff member working the cafe room: a barista behind the counter, or a reader
    /// settled into a chair. They stroll a little, sit where they were given a seat,
    /// give that seat up when the player takes it, and the barista waves when you
    /// come in the door.
    /// </summary>
    public class CafeStaff : MonoBehaviour
    {
        private const float Speed = 1.15f;

        private RoomManager rm;
        private NorsaVia.Furniture.FurniturePlacement fp;
        private NorsaVia.Character.Character3DDirect ch;

        // What they work at, or where they sit, or what they are just standing near.
        private NorsaVia.Furniture.FurnitureObject seat;
        private int seatIndex;
        private Vector2Int home;
        private Vector3 lookAt;

        private System.Random rng;
        private int lookSeed;

        // Walking
        private readonly Queue<Vector3> path = new Queue<Vector3>();
        private Vector3 target;
        private bool walking;
        private bool atHome = true;

        private bool ready;
        private bool seated;
        private bool returningToSeat;
        private bool evicted;
        private bool greeted;

        private float nextMove;
        private float nextCheck;
        private float roleActAt;
        private float lastWave = -100f;
        private bool wasFar = true;
        private float returnAt;

        // Nothing happens until a short while after Init and until the model is
        // loaded, so the room around them has time to settle.
        private float readyAt;
        private Func<Vector2Int, bool> freeFn;

        // Sidestep, used while anyone is close enough that walking through them would
        // read as bad. Checked on its own short timer so glances cost nothing the rest
        // of the time.
        private float dodgeCheckAt;

        /// <summary>Display name of this staff member.</summary>
        public string StaffName { get; private set; }

        public CafeCrew.Role Role { get; private set; }

        public string RoleName => Role.ToString().ToLowerInvariant();

        public bool IsSeated => seated;

        /// <summary>The staff member among the crew the ray is pointing at, or null.</summary>
        public static CafeStaff Under(Ray ray)
        {
            List<CafeStaff> set = CafeCrew.Staff;
            for (int i = 0; i < set.Count; i++)
            {
                CafeStaff m = set[i];
                if (m == null || m.ch == null) continue;
                if (!m.ch.TryGetHitDistance(ray, out float d)) continue;
                var placement = m.fp;
                if (placement != null && placement.FurnitureOccludesRayHit(ray, d)) continue;
                return m;
            }
            return null;
        }

        /// <summary>Shows the info card for this staff member.</summary>
        public void ShowCard() => CafeCrew.ShowCard(StaffName + " · cafe staff", "Works at NorsaVia");

        /// <summary>Dresses one of the crew and sets where they work, sit and look.</summary>
        public void Init(CafeCrew.Role role, string name, int look, RoomManager room,
            NorsaVia.Furniture.FurniturePlacement placement, NorsaVia.Furniture.FurnitureObject seatItem,
            int seatIdx, Vector2Int homeCell)
        {
            Role = role;
            StaffName = name;
            rm = room;
            fp = placement;
            seat = seatItem;
            seatIndex = seatIdx;
            home = homeCell;
            rng = new System.Random(look);
            lookSeed = look;
            freeFn = Free;

            ch = gameObject.AddComponent<NorsaVia.Character.Character3DDirect>();
            ch.SetCustomization(Outfit(role, look));
            // CafeTag names the role and makes them tappable, like a player's name.
            CafeTag.Attach(transform, name + " · cafe staff", ch, 1.2f);

            // What they watch over: the nearest counter or table, otherwise straight ahead.
            lookAt = transform.position + Vector3.back;
            if (seat == null)
            {
                float best = float.MaxValue;
                foreach (var f in fp.PlacedFurniture)
                {
                    if (f == null || f.Data == null || f.Data.id == null) continue;
                    bool wanted = role == CafeCrew.Role.Barista
                        ? f.Data.id.StartsWith("counter_")
                        : f.Data.id.Contains("table");
                    if (!wanted) continue;
                    float d = (f.transform.position - transform.position).sqrMagnitude;
                    if (d < best) { best = d; lookAt = f.transform.position; }
                }
            }

            readyAt = Time.time + 0.4f;
            nextMove = Time.time + 1f;
        }

        /// <summary>Builds the outfit for a staff member from the role and a look seed.</summary>
        public static NorsaVia.Character.CharacterCustomization Outfit(CafeCrew.Role role, int look)
        {
            var c = NorsaVia.Character.CharacterCustomization.Barista();
            c.skinTone = 1 + look % 6;

            string[] hair = NorsaVia.Character.CharacterCustomization.AllHairStyles;
            c.hairStyle = hair[(look / 7) % (hair.Length - 1)];
            c.hairColor = 1 + (look / 3) % 16;

            string[] tops = NorsaVia.Character.CharacterCustomization.AllTops;
            c.topStyle = tops[(look / 11) % tops.Length];
            string[] colors = NorsaVia.Character.CharacterCustomization.AllColors;
            c.topColor = colors[(look / 5) % colors.Length];

            c.bottomStyle = (look & 1) == 0 ? "Pants_Long" : "Skirt_Long";
            c.bottomColor = "Espresso";

            // The barista wears the long apron, everyone else the short one.
            c.apronStyle = role == CafeCrew.Role.Barista ? "Apron_Long" : "Apron_Short";

            // A beard is the cheapest difference between two of them at a glance, so
            // a slice of the baristas have one (the `look % 5` guard keeps it a minority).
            // Glasses likewise, on a different count so the two do not all travel together.
            c.beardStyle = role == CafeCrew.Role.Barista && look % 5 == 0 ? "Beard_Lower" : "none";
            c.accessory = look % 7 == 3 ? "Accessory_Glasses" : "none";
            return c;
        }

        private bool Free(Vector2Int c)
        {
            if (!rm.IsValidCell(c.x, c.y) || fp.IsCellBlocked(c.x, c.y)) return false;
            if (c == rm.DoorCell) return false; // never stand in the way through it
            return true;
        }

        private Vector2Int PlayerCell()
        {
            var local = NorsaVia.Player.PlayerController.Local;
            if (local == null) return new Vector2Int(int.MinValue, 0);
            return rm.WorldToGrid(local.transform.position);
        }

        // ---- life -------------------------------------------------------------

        private void Update()
        {
            if (rm == null || ch == null) return;
            float now = Time.time;

            if (!ready)
            {
                if (now < readyAt || !ch.ModelReady) return;
                ready = true;
                if (seat != null) SitDown(now);
                else ch.FacePoint(lookAt);
                return;
            }

            if (seated) { UpdateSeated(now); return; }
            if (walking) { Step(now); return; }
            UpdateStanding(now);
        }

        private void SitDown(float now)
        {
            Vector3 p = seat.GetSitPosition(seatIndex);
            transform.position = p;
            ch.SetRemoteMovement(false, p);
            ch.PlaySitAnimation(seat.Data.sitType, seat.Rotation);
            seated = true;
            returningToSeat = false;
            evicted = false;
            roleActAt = now + 0.9f;
            nextCheck = now + 0.5f;
        }

        private void UpdateSeated(float now)
        {
            if (now >= roleActAt)
            {
                if (Role == CafeCrew.Role.Reader)
                {
                    // A real seated read, the interact action reserved for sitting.
                    NorsaVia.Character.CharacterActs.Perform(ch, "read", -1f);
                    roleActAt = now + 44f;
                }
                else
                {
                    // Everyone else has a cup of coffee in hand and drinks from it.
                    ch.SetHeldItemTransient("held_set_1_Cup|held_Coffee_Full");
                    ch.PlayDrinkAnimation(false);
                    roleActAt = now + 90f;
                }
            }

            // Get up if the player has sat on the very chair they were using.
            if (now < nextCheck) return;
            nextCheck = now + 0.5f;
            var local = NorsaVia.Player.PlayerController.Local;
            if (local != null && local.IsSitting)
            {
                Vector3 lp = local.transform.position;
                Vector3 tp = transform.position;
                if (new Vector2(lp.x - tp.x, lp.z - tp.z).sqrMagnitude < 0.45f * 0.45f)
                    GiveUpSeat(now);
            }
        }

        private void GiveUpSeat(float now)
        {
            // Nothing they were holding is still there for them once they have stood up.
            ch.SetHeldItemTransient(null);
            ch.StandUp();
            seated = false;
            evicted = true;
            transform.position = new Vector3(transform.position.x, rm.HeightAt(transform.position), transform.position.z);
            returnAt = now + 25f; // leave it for a while, then come back to it
            Vector2Int here = rm.WorldToGrid(transform.position);
            Vector2Int? free = NearestFree(here);
            if (free.HasValue) WalkTo(free.Value);
        }

        private Vector2Int? NearestFree(Vector2Int from)
        {
            for (int r = 1; r <= 3; r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dy = -r; dy <= r; dy++)
                    {
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != r) continue;
                        Vector2Int c = from + new Vector2Int(dx, dy);
                        if (Free(c) && c != PlayerCell() && fp.FindSeatAtCell(c) == null) return c;
                    }
            return null;
        }

        // The other walkers, and how fast each of them is going, cached because the
        // check runs while walking and counting every player on every frame
        // would be a lot of FindObjects calls.
        private static float walkersAt = -99f;
        private static readonly List<Vector3> walkerPos = new List<Vector3>();
        private static readonly List<Vector3> walkerVel = new List<Vector3>();
        private static readonly List<Transform> walkerT = new List<Transform>();

        private static void RefreshWalkers()
        {
            if (Time.time - walkersAt < 0.12f) return;
            float dt = Time.time - walkersAt;
            var old = new Dictionary<Transform, Vector3>();
            for (int i = 0; i < walkerT.Count; i++) if (walkerT[i]) old[walkerT[i]] = walkerPos[i];
            walkersAt = Time.time;
            walkerT.Clear(); walkerPos.Clear(); walkerVel.Clear();
            if (NorsaVia.Player.PlayerController.Local) Wk(NorsaVia.Player.PlayerController.Local.transform);
            foreach (var rp in FindObjectsByType<NorsaVia.Network.RemotePlayer>(FindObjectsSortMode.None))
                if (rp) Wk(rp.transform);

            void Wk(Transform t)
            {
                if (!t) return;
                var p = t.position; p.y = 0f;
                walkerT.Add(t);
                walkerPos.Add(p);
                walkerVel.Add(dt < 1f && old.TryGetValue(t, out var prev) ? (p - prev) / dt : Vector3.zero);
            }
        }

        /// <summary>If the player or another player is close to this staff member,
        /// or coming this way, step to the best free cell off their line.
        /// Checked on a short timer, so the work of noticing does not happen every
        /// frame.</summary>
        private bool StepAsideIfNeeded(float now)
        {
            if (now < dodgeCheckAt) return false;
            dodgeCheckAt = now + 0.15f;

            RefreshWalkers();
            float cellSize = (rm.GridToWorld(1, 0) - rm.GridToWorld(0, 0)).magnitude;

            Vector3 here = transform.position; here.y = 0f;
            for (int i = 0; i < walkerPos.Count; i++)
            {
                Vector3 w = walkerVel[i] * 0.6f; // look a little way ahead, not a full second
                Vector3 wp = walkerPos[i];
                float t = w.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(here - wp, w) / w.sqrMagnitude) : 0f;
                if ((wp + w * t - here).magnitude > cellSize * 0.6f) continue; // fine where they are

                // Pick the free neighbouring cell that keeps them most clear of the
                // walker's line, weighted towards the side rather than straight ahead.
                Vector3 heading = walkerVel[i].sqrMagnitude > 0.01f ? walkerVel[i].normalized : here - wp;
                if (heading.sqrMagnitude < 0.0001f) heading = Vector3.forward;
                heading.Normalize();

                Vector2Int mine = rm.WorldToGrid(here);
                Vector2Int best = mine;
                float bestScore = float.MinValue;
                for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    Vector2Int alt = mine + new Vector2Int(dx, dz);
                    if (alt == mine || !Free(alt) || alt == PlayerCell() || alt == rm.DoorCell
                        || alt == rm.DoorFrontCell) continue;
                    if (fp.FindSeatAtCell(alt) != null) continue;
                    bool occupied = false;
                    for (int j = 0; j < walkerPos.Count; j++) if (rm.WorldToGrid(walkerPos[j]) == alt) occupied = true;
                    if (occupied) continue;

                    Vector3 away = rm.GridToWorld(alt.x, alt.y) - wp; away.y = 0f;
                    float score = (away - heading * Vector3.Dot(away, heading)).magnitude * 2f + away.magnitude;
                    if (score > bestScore) { bestScore = score; best = alt; }
                }

                if (best == mine || !WalkTo(best)) return false;
                nextMove = now + 4f; // get on with it, do not reconsider on arrival
                return true;
            }
            return false;
        }

        private void UpdateStanding(float now)
        {
            if (StepAsideIfNeeded(now)) return;

            if (evicted)
            {
                // Coming back waits until the player has actually left the seat.
                if (now < returnAt) return;
                var me = NorsaVia.Player.PlayerController.Local;
                bool stillThere = false;
                if (me != null && me.IsSitting)
                {
                    Vector3 lp = me.transform.position;
                    Vector3 sp = seat.GetSitPosition(seatIndex);
                    stillThere = new Vector2(lp.x - sp.x, lp.z - sp.z).sqrMagnitude < 0.6f * 0.6f;
                }
                if (stillThere) { returnAt = now + 10f; return; }

                returningToSeat = true;
                // No route back to the chair: sit down in it directly.
                if (!WalkTo(rm.WorldToGrid(seat.GetSitPosition(seatIndex)))) SitDown(now);
                return;
            }

            if (Role == CafeCrew.Role.Barista && now >= nextCheck)
            {
                nextCheck = now + 0.5f;
                var local = NorsaVia.Player.PlayerController.Local;
                if (local != null && !ch.IsActing && now - lastWave > 60f)
                {
                    Vector3 lp = local.transform.position, tp = transform.position;
                    float d = new Vector2(lp.x - tp.x, lp.z - tp.z).magnitude;
                    // First sighting of them arriving at the door, or coming back
                    // up close after having been away, is a greeting.
                    Vector3 doorPos = rm.GridToWorld(rm.DoorCell.x, rm.DoorCell.y);
                    bool atDoor = new Vector2(lp.x - doorPos.x, lp.z - doorPos.z).magnitude < 2.2f;
                    if (!greeted && atDoor || (greeted && d < 2f && wasFar))
                    {
                        greeted = true;
                        lastWave = now;
                        ch.FacePoint(lp);
                        NorsaVia.Character.CharacterActs.Perform(ch, "wave", -1f);
                    }
                    // Say hello again only after they have been somewhere else.
                    wasFar = d > 3.5f;
                }
            }

            UpdateGestures(now);

            if (now < nextMove) return;
            if (ch.IsActing) { nextMove = now + 1f; return; }

            // Wandering is driven by the clock, not by "work to do": a barista has
            // nothing on a counter to clean, which left them standing behind it for
            // minutes at a time and read as broken rather than as working. Every so
            // often each member picks a fresh cell near where they work, and a route
            // that fails is simply tried again later.
            long slot = StrollSlot();
            Vector2Int cell = SlotTarget(slot);
            if (rm.WorldToGrid(transform.position) == cell)
            {
                // Already on this slot's cell: keep standing there until the slot changes.
                nextMove = now + 1f;
                return;
            }
            if (!WalkTo(cell)) nextMove = now + 3f;
        }

        private const bool MocapGestures = false;
        private static readonly string[] StaffDances = { "groovy", "sprinkler", "chicken" };
        private long gestureSlot = long.MinValue;

        private void UpdateGestures(float now) { }

        // The stroll window is 26 to 40 seconds long and shifted per member, both
        // taken from the look seed, so two members do not start on a single tick.
        // It is a function of real time, so every device agrees on the slot.
        private long StrollSlot()
        {
            double seconds = (DateTimeOffset.UtcNow - DateTimeOffset.UnixEpoch).TotalSeconds;
            int period = 26 + (int)((uint)lookSeed % 15u);
            int offset = (int)((uint)lookSeed / 15u % 23u);
            return (long)Math.Floor((seconds + offset) / period);
        }

        private Vector2Int SlotTarget(long slot)
        {
            var r = new System.Random(lookSeed * 31 + (int)(slot * 7919L));

            // Half the time a staff member is doing their job and stays put, so
            // the sight of them behind the counter (or in their chair) is what the
            // room normally shows. The rest of the time they take a turn around
            // the area they work in, so the room is not a set of statues.
            if (r.Next(2) == 0) return home;

            int range = (Role == CafeCrew.Role.Barista ? 4 : 5);
            for (int i = 0; i < 16; i++)
            {
                var c = home + new Vector2Int(r.Next(-range, range + 1), r.Next(-range, range + 1));
                if (c == home || !rm.IsValidCell(c.x, c.y) || CafeCrew.Solid(c) || c == rm.DoorCell || c == rm.DoorFrontCell || fp.FindSeatAtCell(c) != null) continue;
                // Only a cell the room leaves uncovered.
                if (!CafeCrew.Uncovered(rm, fp, c)) continue;
                return c;
            }
            return home;
        }

        /// <summary>Tries a route to the cell; false when they are already there, or
        /// when there is no route or it is too long.</summary>
        private bool WalkTo(Vector2Int cell)
        {
            Vector2Int from = rm.WorldToGrid(transform.position);
            if (from == cell) return false;
            var route = CellPathfinder.FindPath(from, cell, freeFn, rm.CanStep);
            if (route == null || route.Count == 0 || route.Count > 14) return false;
            path.Clear();
            for (int i = 0; i < route.Count; i++) path.Enqueue(rm.GridToWorld(route[i].x, route[i].y));
            target = path.Dequeue();
            walking = true;
            atHome = cell == home;
            return true;
        }

        private void Step(float now)
        {
            Vector3 pos = transform.position;
            Vector3 to = new Vector3(target.x - pos.x, 0, target.z - pos.z);
            if (to.sqrMagnitude < 0.04f * 0.04f)
            {
                if (path.Count > 0)
                {
                    Vector2Int next = rm.WorldToGrid(path.Peek());
                    // Somebody got onto the next cell since the route was worked
                    // out, so do not step onto them -- that is what clips two
                    // capsules into each other and reads as walking through the
                    // crowd. Stop where they are and find out afterwards.
                    if (fp.IsCellBlocked(next.x, next.y) || next == PlayerCell())
                    {
                        path.Clear();
                        walking = false;
                        atHome = false;
                        returningToSeat = false;
                        ch.SetRemoteMovement(false, pos);
                        nextMove = now + 3f;
                        return;
                    }
                    target = path.Dequeue();
                    return;
                }
                walking = false;
                ch.SetRemoteMovement(false, pos);
                OnArrive(now);
                return;
            }
            Vector3 p = Vector3.MoveTowards(pos, new Vector3(target.x, rm.HasLevels ? pos.y : 0, target.z), Speed * Time.deltaTime);
            if (rm.HasLevels) p.y = rm.HeightAt(p);
            transform.position = p;
            ch.SetRemoteMovement(true, target);
        }

        private void OnArrive(float now)
        {
            if (returningToSeat) { SitDown(now); return; }
            if (atHome)
            {
                ch.FacePoint(lookAt);
                return;
            }
            // Anywhere else: face their spot and give the place a wipe.
            ch.FacePoint(lookAt);
            ch.PlayAction("Table_Clean", true, 5f, null, null, null, false, 0f);
            nextMove = now + 8f;
        }
    }

    /// <summary>Breadth-first search over the room's free grid cells, in eight
    /// directions. Good enough for a room of this size.</summary>
    public static class CellPathfinder
    {
        // One step in eight directions: the four sides and the four diagonals.
        private static readonly Vector2Int[] Dirs =
        {
            Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right,
            new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1)
        };

        /// <param name="canStep">Whether a direct step from a cell to a neighbour is
        /// allowed, on top of the neighbour being free.</param>
        public static List<Vector2Int> FindPath(Vector2Int from, Vector2Int to, System.Func<Vector2Int, bool> free,
            System.Func<Vector2Int, Vector2Int, bool> canStep = null)
        {
            var came = new Dictionary<Vector2Int, Vector2Int>();
            var work = new Queue<Vector2Int>();
            work.Enqueue(from);
            came[from] = from;
            int guard = 0;
            while (work.Count > 0 && guard++ < 900)
            {
                Vector2Int cur = work.Dequeue();
                if (cur == to) break;
                foreach (var d in Dirs)
                {
                    Vector2Int n = cur + d;
                    if (came.ContainsKey(n)) continue;
                    if (n != to && !free(n)) continue;
                    if (canStep != null && !canStep(cur, n)) continue;
                    // A diagonal step also needs both the cells beside it to be
                    // free: otherwise a walker, or the staff cutting a corner,
                    // would pass through the point two walls or furniture pieces
                    // meet at.
                    if (d.x != 0 && d.y != 0)
                    {
                        if (!free(new Vector2Int(cur.x + d.x, cur.y)) || !free(new Vector2Int(cur.x, cur.y + d.y))) continue;
                        if (canStep != null && (!canStep(cur, new Vector2Int(cur.x + d.x, cur.y)) || !canStep(cur, new Vector2Int(cur.x, cur.y + d.y)))) continue;
                    }
                    came[n] = cur;
                    work.Enqueue(n);
                }
            }
            if (!came.ContainsKey(to)) return null;

            var path = new List<Vector2Int>();
            Vector2Int step = to;
            while (step != from) { path.Add(step); step = came[step]; }
            path.Reverse();
            return path;
        }
    }
}
