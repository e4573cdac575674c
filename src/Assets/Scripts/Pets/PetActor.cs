/*
 * Drives one decorative room pet. Spawn seeds it from its owner id, and Apply builds the model
 * from a serialized field and places it. After that, Update runs each frame through a fixed order:
 * first stepping out of a player's way, then a happy pause, a meeting with a nearby pet, a music
 * visit to the record player, and finally following its owner or exploring near home. Each of
 * these steps fills a queue of world waypoints that Walk consumes. Explore goals, visit timing,
 * chatter and meeting moods come from a stable per-pet seed and UTC wall-clock slots rather than
 * Unity time, so separate screens make the same choice at the same moment. Pets coordinate through
 * the static All list and through shared static caches of players and record-player seats, each
 * refreshed on a short timer; LateUpdate then layers height easing, owl flight lift and the
 * sitting bob onto the movement.
 */
using System;
using System.Collections.Generic;
using NorsaVia.Furniture;
using NorsaVia.Player;
using NorsaVia.Room;
using UnityEngine;

namespace NorsaVia.Pets
{
    /// <summary>
    /// One decorative room pet (hedgehog/owl/capybara/cat/snake).
    /// Follows its player when Follow=on, otherwise explores by itself around its home,
    /// off furniture, on walkable cells. Click = BE HAPPY; a cafe pet shows its card instead.
    /// </summary>
    public class PetActor : MonoBehaviour
    {
        /// <summary>
        /// Every enabled pet, kept by OnEnable/OnDisable; read for visit ranking, meetings, goal
        /// sharing and cell occupancy, so a disabled pet drops out of all of them.
        /// </summary>
        public static readonly List<PetActor> All = new List<PetActor>();
        /// <summary>
        /// Base walking speed in world units per second; the per-pet speed scales it, while meeting
        /// moves use this base directly.
        /// </summary>
        const float Speed = 1.6f;
        /// <summary>
        /// Default slot length; Spawn overrides slotLen per pet, but chatter in Update still slices
        /// time by this fixed value.
        /// </summary>
        const float SlotSeconds = 9f;
        private float slotLen = SlotSeconds;
        private float speed = Speed;
        /// <summary>
        /// World-space waypoints consumed from the front by Walk; many checks treat a non-empty
        /// queue as "busy walking", so clearing it is how modes cancel each other.
        /// </summary>
        readonly Queue<Vector3> path = new Queue<Vector3>();
        /// <summary>
        /// Last explore slot acted on; -1 means none yet, so the first slot always counts as new.
        /// </summary>
        long lastSlot = -1;
        long lastWuffSlot = -1;
        /// <summary>
        /// int.MinValue in x is a "no cell" sentinel; playerCell keeps it when there is no local
        /// player, which no valid grid cell matches.
        /// </summary>
        Vector2Int goalCell = new Vector2Int(int.MinValue, 0);
        Vector2Int playerCell = new Vector2Int(int.MinValue, 0);
        /// <summary>
        /// Starts far in the past so the first Say passes both the 20 s and the 120 s cooldown
        /// checks; lostAt below 0 means no get-up timer is pending.
        /// </summary>
        float lastSayAt = -999f;
        float lostAt = -1f;
        /// <summary>
        /// Offsets from the owner's cell, picked by followSlot modulo 12: four diagonals first,
        /// then four cells two steps out, then four two-step diagonals. Example: followSlot 13
        /// gives index 1, the cell (1,-1).
        /// </summary>
        static readonly Vector2Int[] FollowSpots =
        {
            new(-1, -1), new(1, -1), new(-1, 1), new(1, 1),
            new(0, -2), new(-2, 0), new(2, 0), new(0, 2),
            new(-2, -2), new(2, -2), new(-2, 2), new(2, 2),
        };
        // C# string.GetHashCode() is randomised per process, so it can never be part of a
        // shared seed — host and client would build different walks. This is stable.
        static int StableHash(string v) { unchecked { uint h = 2166136261; foreach (char c in v) h = (h ^ c) * 16777619; return (int)h; } }

        /// <summary>
        /// Scrambles a seed with a salt through xor-shift and multiply rounds, so salts 1, 2 and 3
        /// in Spawn give unrelated values from one seed.
        /// </summary>
        static uint Mix(uint h, uint salt)
        {
            h ^= salt * 2654435761u;
            h ^= h >> 16;
            h *= 2246822519u;
            h ^= h >> 13;
            h *= 3266489917u;
            h ^= h >> 16;
            return h;
        }

        /// <summary>
        /// Wall-clock seconds since the Unix epoch; unlike Time.time it does not depend on when
        /// this process started, which is what lets slot timelines line up across screens.
        /// </summary>
        static double Now => (DateTimeOffset.UtcNow - DateTimeOffset.UnixEpoch).TotalSeconds;

        public string OwnerId { get; private set; }
        public bool IsMine { get; private set; }
        /// <summary>
        /// Staying makes the pet explore around home even when its info says follow (see Explores),
        /// and excludes it from follow, meeting break-off and owner-dodge exemptions.
        /// </summary>
        public bool Staying { get; private set; }
        public string Kind => info.kind;
        // The named instance's id (e.g. "cat.2") — unique per pet; Kind is just its species.
        public string Id => string.IsNullOrEmpty(info.id) ? info.kind : info.id;

        /// <summary>
        /// Parsed from Field by Apply; kind, colour, name, follow and home drive the rest of the
        /// class.
        /// </summary>
        PetState.Info info;
        /// <summary>
        /// May be null, as for cafe pets; follow logic returns early without it.
        /// </summary>
        Transform owner;
        GameObject dog;
        /// <summary>
        /// May be null when the prefab has no Animation; Play and the happy reactions check before
        /// use.
        /// </summary>
        Animation anim;
        /// <summary>
        /// Added to each new model in Build and used only for click rays.
        /// </summary>
        BoxCollider box;
        RoomManager rm;
        FurniturePlacement placement;
        float happyUntil;
        float repathAt;
        /// <summary>
        /// Remember what is on screen so Apply rebuilds or recolours only on change; Build resets
        /// appliedColour to null so a fresh model is always recoloured.
        /// </summary>
        string builtKind;
        string appliedColour;
        const float ModelYaw = 0f;
        /// <summary>
        /// Derived in Spawn from owner id and the first field segment; feeds every per-pet hash and
        /// breaks ties between pets by ordering.
        /// </summary>
        int seed;
        /// <summary>
        /// Index into FollowSpots, set once in Spawn from the pet's kind and number.
        /// </summary>
        int followSlot;

        // Slot timeline in REAL time, per pet: the same pet asks the same question at the
        // same clock moment on every screen.
        long MySlot(double now) => (long)Math.Floor((now + phase) / slotLen);
        /// <summary>
        /// 0 to 8.999 s offset from Spawn so pets' slots do not all turn at the same instant.
        /// </summary>
        float phase;
        // Sit-down: when music is playing the pets detour to the record player, sit with a
        // soft breathing bob, and get up when the music stops.

        bool sitting;
        /// <summary>
        /// True while the current walk is a music visit, so the path is cleared once when the visit
        /// starts and once when it is abandoned.
        /// </summary>
        bool visitStarted;
        /// <summary>
        /// 0 to 1 blend between standing and sitting, eased in LateUpdate; IsAtRecordPlayer reads
        /// it past 0.5.
        /// </summary>
        float sitAmount;
        /// <summary>
        /// Throttles visit pathfinding to once per second.
        /// </summary>
        float visitRepathAt;
        /// <summary>
        /// The model's local pose right after Build; LateUpdate offsets from these and writes them
        /// back when sitAmount returns to 0.
        /// </summary>
        Vector3 dogBasePos, dogBaseScale;
        Quaternion dogBaseRot;
        /// <summary>
        /// Static, so every pet faces the centre found by whichever pet last refreshed the visit
        /// cells.
        /// </summary>
        static Vector3 visitFocus;
        /// <summary>
        /// Visits are decided per 60 s cycle; 0.6 lets 60 of 100 hash buckets through; the bob uses
        /// 2 beats per second.
        /// </summary>
        const float VisitCycle = 60f, VisitChance = 0.6f, BeatsPerSecond = 2f;
        /// <summary>
        /// Skips only the per-minute hash gate; music and the follower distance check still apply.
        /// </summary>
        public static bool ForceVisit; // test hook

        /// <summary>
        /// Set when an owl's route is planned, cleared by Walk when the path empties and by
        /// StepAway; flyWasUp lets one more frame write the base position after the lift reaches 0.
        /// </summary>
        bool flying;
        bool flyWasUp;
        float flyH;
        const float FlyTop = 1.1f;

        /// <summary>
        /// Cafe pets show a card on click, skip the happy animation in meetings, and keep off door
        /// and local-player cells.
        /// </summary>
        public bool IsCafe { get; private set; }
        public string CafeRole { get; private set; }
        public string PetName => info.name;
        /// <summary>
        /// Raw field last applied; null until the first successful Apply, which is how Apply tells
        /// a first setup from a change.
        /// </summary>
        public string Field { get; private set; }

        /// <summary>
        /// Registration depends on enable state rather than creation, so All holds only active
        /// pets.
        /// </summary>
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>
        /// Builds a field for a fixed home and spawns a staying cafe pet with no owner transform.
        /// The owner id is made from the room key and name, so the same room and name give the same
        /// seed, and the same walk, on every screen.
        /// </summary>
        public static PetActor SpawnCafe(string roomKey, string kind, string colour, string name,
                                         Vector3 home, string role)
        {
            string field = PetState.FieldOf(kind, colour, false, home.x, home.z, name);
            return Spawn("cafe-" + roomKey + "-" + name, null, false, field,
                         staying: true, cafe: true, cafeRole: role);
        }
        /// <summary>
        /// Uniform model scale per kind; an unknown kind falls to 0.96.
        /// </summary>
        static float ScaleOf(string kind) => kind switch
        {
            "hedgehog" => 0.85f,
            "owl" => 0.90f,
            "capybara" => 0.96f,
            "snake" => 0.90f,
            "cat" => 0.90f,
            _ => 0.96f,
        };

        /// <summary>
        /// Seed, phase, slot length and speed must be set before Apply, because Apply places an
        /// explorer at SlotGoal, which reads all of them.
        /// </summary>
        public static PetActor Spawn(string ownerId, Transform ownerTransform, bool mine, string field,
                                     bool staying = false, bool cafe = false, string cafeRole = null)
        {
            var go = new GameObject("Pet_" + ownerId);
            var a = go.AddComponent<PetActor>();
            a.OwnerId = ownerId;
            a.owner = ownerTransform;
            a.IsMine = mine;
            a.Staying = staying;
            a.IsCafe = cafe;
            a.CafeRole = cafeRole;
            // Only the text before the first '|' feeds the seed, so changes in later segments do
            // not move the pet's timeline.
            string bare = field.Split('|')[0];
            a.seed = StableHash(ownerId + "/" + bare);
            // Phase lands in 0 to 8.999 s; example: a Mix result of 123456 gives 123456 % 9000 =
            // 6456, so 6.456 s.
            a.phase = (Mix(unchecked((uint)a.seed), 1) % 9000) / 1000f;
            // Slot length lands in 7.5 to 10.5 s in steps of 0.1 s.
            a.slotLen = 7.5f + (Mix(unchecked((uint)a.seed), 2) % 31) / 10f;
            // Per-pet speed is 0.85 to 1.15 times the base, so 1.36 to 1.84 units per second.
            a.speed = Speed * (0.85f + (Mix(unchecked((uint)a.seed), 3) % 31) / 100f);
            // Kind index, with an unknown kind clamped to 0, plus Kinds.Length per extra number.
            // Example: with five kinds, the third kind numbered 2 gets 2 + 5 = 7, so
            // FollowSpots[7] = (0,2).
            a.followSlot = Mathf.Max(0, Array.IndexOf(PetState.Kinds, PetState.KindOfId(bare)))
                         + PetState.Kinds.Length * (PetState.NumberOfId(bare) - 1);
            a.Apply(field, true);
            return a;
        }

        /// <summary>
        /// Replaces the model for a kind: it destroys the old one, caches the room and furniture
        /// lookups, and loads the prefab from a path built from the capitalised kind.
        /// </summary>
        void Build(string kind)
        {
            if (dog != null) Destroy(dog);
            builtKind = kind;
            appliedColour = null;
            rm = FindFirstObjectByType<RoomManager>();
            placement = FindFirstObjectByType<FurniturePlacement>();
            var prefab = Resources.Load<GameObject>("Pets/" + Cap(kind) + "/" + Cap(kind));
            // The old model is already gone, so a missing prefab leaves dog null and Update and
            // LateUpdate do nothing.
            if (prefab == null) return;
            dog = Instantiate(prefab, transform);
            dog.name = "PetDog";
            // A direct child is checked first; the recursive search runs only when that misses.
            var orange = dog.transform.Find("Orange") ?? FindDeep(dog.transform, "Orange");
            if (orange != null) orange.gameObject.SetActive(false);
            dog.transform.localScale = Vector3.one * ScaleOf(kind);
            dogBasePos = dog.transform.localPosition;
            dogBaseRot = dog.transform.localRotation;
            dogBaseScale = dog.transform.localScale;
            sitting = false;
            sitAmount = 0f;
            // The prefab's sit and bob are layered on by LateUpdate, so sit state is reset here
            // along with the new base pose.
            anim = dog.GetComponentInChildren<Animation>();
            // Box sized and raised to roughly cover the body so ContainsRay hits it.
            box = dog.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.35f, 0f);
            box.size = new Vector3(0.8f, 0.7f, 0.9f);
        }

        /// <summary>New look or new personality for one of my pets.</summary>
        public void Apply(string field, bool placeNow = false)
        {
            // An unparsable field is ignored and the pet keeps its previous state.
            if (!PetState.TryParse(field, out var got)) return;
            // A change of follow mode or home counts only after a first field has been applied.
            bool followChanged = Field != null && (got.follow != info.follow || got.home != info.home);
            Field = field;
            info = got;

            // A new kind means a new model that has no position yet, so placement is forced.
            if (builtKind != got.kind) { Build(got.kind); placeNow = true; }
            if (appliedColour != got.colour) SetColour(got.colour);
            if (placeNow && dog != null)
            {
                // A follower starts just behind its owner; staying and ownerless pets start at
                // home.
                Vector3 hp = owner != null && !Staying ? owner.position + new Vector3(-0.5f, 0, -0.5f) : got.home;
                // An explorer is placed on its current slot goal, so every screen agrees.
                if (Explores && rm != null)
                {
                    // Uses the same wall-clock slot a long-running screen would be walking
                    // towards.
                    var cell = SlotGoal(Now);
                    hp = rm.GridToWorld(cell.x, cell.y);
                }
                // Height comes from the room surface at the spot, or 0 without a room.
                transform.position = new Vector3(hp.x, rm != null ? rm.HeightAt(hp) : 0, hp.z);
                Play("Idle", 0.2f);
            }
            // Dropping the path and slot makes the next Update replan under the new mode straight
            // away.
            if (followChanged) { path.Clear(); lastSlot = -1; goalCell = new Vector2Int(int.MinValue, 0); }
        }

        /// <summary>
        /// Each pet meets at most once per 14 s wall-clock slot, and only with a pet within 1.5
        /// units.
        /// </summary>
        const float MeetSlotSeconds = 14f, MeetRange = 1.5f;
        float meetUntil;
        long lastMeetSlot = -1;
        /// <summary>
        /// Meeting scans run at most twice a second.
        /// </summary>
        float nextMeetCheck;

        // A mood bubble above the pet's head for the meeting, billboarded on the camera.
        GameObject mood;
        /// <summary>
        /// The mood icon's end time; it drives both the pop-in and shrink animation and the icon's
        /// removal.
        /// </summary>
        float moodUntil;
        const float MoodSeconds = 3.2f;
        /// <summary>
        /// Where the pet drifts during a meeting, and the pet it keeps facing.
        /// </summary>
        Vector3 meetSpot;
        PetActor meetPartner;
        /// <summary>
        /// Setting this to 0 lets the next explore step pathfind at once.
        /// </summary>
        float exploreRepathAt;
        float nextDodgeCheck;
        /// <summary>
        /// While Time.time is below dodgeUntil, Update only walks the dodge path.
        /// </summary>
        float dodgeUntil;

        /// <summary>
        /// Loads the colour texture, or the kind's first colour if that is missing, onto a copy of
        /// the atlas material. appliedColour is set first, so an early return is not retried until
        /// the colour changes or Build resets it.
        /// </summary>
        void SetColour(string colour)
        {
            appliedColour = colour;
            string life = Cap(info.kind);
            var tex = Resources.Load<Texture2D>("Pets/" + life + "/T_" + life + "_" + colour)
                   ?? Resources.Load<Texture2D>("Pets/" + life + "/T_" + life + "_" + PetState.ColoursOf(info.kind)[0]);
            var mat = Resources.Load<Material>("Furniture3D/CozyCatCafe/Materials/T_CatCafe_Atlas");
            if (dog == null || mat == null) return;
            var m = new Material(mat); // one body material shared by all our renderers
            // Sets both the legacy main texture and _BaseMap when the shader has it, so either
            // shader family shows the colour.
            if (tex != null) { m.mainTexture = tex; if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex); }
            foreach (var r in dog.GetComponentsInChildren<Renderer>()) r.sharedMaterial = m;
        }

        /// <summary>
        /// Uppercases the first character to match the resource folder names; expects a non-empty
        /// kind.
        /// </summary>
        static string Cap(string k) => char.ToUpper(k[0]) + k.Substring(1);
        /// <summary>
        /// Depth-first search through all descendants, returning the first name match.
        /// </summary>
        static Transform FindDeep(Transform t, string name)
        {
            foreach (Transform c in t)
            {
                if (c.name == name) return c;
                var hit = FindDeep(c, name);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Only the pet's own model collider is tested, up to 200 units along the ray.
        /// </summary>
        public bool ContainsRay(Ray ray) => box != null && box.Raycast(ray, out _, 200f);

        /// <summary>
        /// Every click is recorded; cafe pets then show their card and skip the happy reaction.
        /// </summary>
        public void OnClicked()
        {
            NorsaVia.Picking.ClickOutcome.Record("pet:" + PetName);
            if (IsCafe)
            {
                CafeCrew.ShowCard(PetName + " · cafe " + Kind, CafeRole);
                return;
            }
            BeHappy();
        }

        /// <summary>
        /// Skips missing clips and one already playing, so calling this every frame does not
        /// restart the crossfade.
        /// </summary>
        void Play(string clip, float fade = 0.2f)
        {
            if (anim == null || anim[clip] == null || anim.IsPlaying(clip)) return;
            anim.CrossFade(clip, fade);
        }

        /// <summary>
        /// Stops walking and holds the pet for 2.2 s, because Update returns before movement during
        /// that time. It plays Happy then queues Idle, faces the local player and speaks at most
        /// once per 20 s.
        /// </summary>
        public void BeHappy()
        {
            path.Clear();
            happyUntil = Time.time + 2.2f;
            if (anim != null && anim["Happy"] != null)
            {
                anim.Stop();
                anim.Play("Happy");
                anim.CrossFadeQueued("Idle", 0.3f);
            }
            var player = FindFirstObjectByType<PlayerController>();
            if (player != null) Face(player.transform.position - transform.position);
            if (Time.time - lastSayAt > 20f) Say(PetState.Sound(info.kind));
        }

        /// <summary>
        /// Mixes seed and slot into a hash, so the same pet asks the same question in the same slot
        /// on every screen.
        /// </summary>
        uint TalkHash(long slot)
        {
            uint h = unchecked((uint)(seed ^ (int)(slot * 2654435761L)));
            h = (h ^ (h >> 15)) * 2246822519u;
            h = (h ^ (h >> 13)) * 3266489917u;
            return h ^ (h >> 16);
        }

        /// <summary>
        /// A muted pet neither speaks nor resets its cooldown.
        /// </summary>
        void Say(string text)
        {
            if (PetState.Muted) return;
            lastSayAt = Time.time;
            var chat = FindFirstObjectByType<NorsaVia.Chat.ChatManager>();
            // The bubble anchor sits 0.5 units below the pet's origin.
            if (chat != null) chat.CreateBubble(info.name, text, transform.position + Vector3.up * -0.5f, false, false, null);
        }

        /// <summary>
        /// Turns about the vertical axis only; near-zero directions keep the current facing.
        /// </summary>
        void Face(Vector3 d)
        {
            d.y = 0;
            if (d.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(d.normalized) * Quaternion.Euler(0, ModelYaw, 0);
        }

        /// <summary>
        /// True only once the sit blend is past halfway, not while the pet is still walking to the
        /// seat.
        /// </summary>
        public bool IsAtRecordPlayer => sitting && sitAmount > 0.5f;

        /// <summary>Body roll in degrees (signed) — lets the host derive a client's facing it could never send itself.</summary>
        public float Tilt => dog != null ? Mathf.DeltaAngle(0, dog.transform.localEulerAngles.z) : 0f;

        /// <summary>
        /// Decides from wall-clock time whether this pet is at the record player now. Each 60 s
        /// cycle hashes the seed; 60% of cycles produce a visit. The visit window is leave to
        /// leave+stay seconds into the minute. Example: leave 5 and stay 20 means visiting from
        /// second 5 to second 25.
        /// </summary>
        bool WantsVisit(long nowSecs, float frac)
        {
            // Without music there is no visit.
            if (dog == null || rm == null) return false;
            // No music, no visit.
            var box = NorsaVia.Audio.JukeboxManager.Instance;
            if (box == null || !box.IsPlaying) return false;
            // Followers only visit when their player is near the record player.
            if (!Explores)
            {
                // Followers also need the seat list to exist and their owner within 7 units of the
                // record player's centre.
                RefreshVisitCells();
                if (owner == null || visitCells.Count == 0 ||
                    (owner.position - visitFocus).magnitude > 7f) return false;
            }
            if (ForceVisit) return true;
            // Minute index; every screen gets the same cycle for the same clock second.
            long cycle = nowSecs / (int)VisitCycle;
            uint h = unchecked((uint)(seed ^ (int)(cycle * 2654435761L)));
            h ^= h >> 15; h *= 2246822519u; h ^= h >> 13; // murmur avalanche
            // Hash buckets 60 to 99 skip the visit this cycle.
            if (h % 100 >= VisitChance * 100) return false;
            // Stagger inside each minute so the pets don't leave one after another.
            float leave = 2f + (float)((h >> 8) % 19u);
            // Stay lasts 15 to 40 s and leave is 2 to 20 s, so a window ends by second 60 of the
            // minute.
            float stay = 15f + (float)((h >> 16) % 26u);
            // Seconds into the current minute, including the fraction.
            float t = (nowSecs % 60) + frac;
            return t >= leave && t < leave + stay;
        }

        /// <summary>
        /// The eight neighbours, orthogonal first; callers take the first free one, so this order
        /// is the preference.
        /// </summary>
        static readonly Vector2Int[] Beside =
        {
            new(1, 0), new(-1, 0), new(0, 1), new(0, -1), new(1, 1), new(-1, -1), new(1, -1), new(-1, 1),
        };
        /// <summary>
        /// Last refresh time of the shared seat list; static so all pets together rebuild it at
        /// most once a second.
        /// </summary>
        static float candAt = -99;

        // Cells around the record player where visiting pets sit, best first.
        static readonly List<Vector2Int> visitCells = new List<Vector2Int>();

        /// <summary>
        /// Finds the first record player and scores the free cells around it. A candidate must be
        /// within 3 cells of its centre, off its footprint, and 1 to 2 cells (Chebyshev) from that
        /// footprint. Lower score is better: squared distance to a point 1.6 units in front, plus
        /// 100 for the cell straight ahead so it sorts last. At most 8 seats are kept; with no
        /// record player the list stays empty and no pet visits.
        /// </summary>
        void RefreshVisitCells()
        {
            if (Time.time - candAt < 1f) return;
            candAt = Time.time;
            visitCells.Clear();
            FurnitureObject recordPlayer = null;
            foreach (var fo in FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None))
                if (fo != null && fo.Data != null && FurnitureGroups.IsRecordPlayer(fo.Data.id)) { recordPlayer = fo; break; }
            if (recordPlayer == null) return;
            Vector2Int[] occupied = recordPlayer.GetOccupiedCells();
            Vector2Int centre = rm.WorldToGrid(recordPlayer.transform.position);
            Vector3 fwd = recordPlayer.transform.forward;
            fwd.y = 0;
            // Falls back to Vector3.back when the forward vector has no horizontal part.
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.back;
            Vector3 centreWorld = rm.GridToWorld(centre.x, centre.y);
            visitFocus = centreWorld;
            // The cell straight in front of it stays clear.
            Vector2Int front = centre;
            float bestDot = -2f;
            // The grid direction most aligned with the record player's forward marks the front
            // cell.
            foreach (var dir in new[] { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right })
            {
                float dot = Vector3.Dot(fwd, new Vector3(dir.x, 0, dir.y));
                if (dot > bestDot) { bestDot = dot; front = centre + dir; }
            }
            Vector3 aim = centreWorld + fwd * 1.6f;
            var scored = new List<(float score, Vector2Int cell)>();
            for (int dx = -3; dx <= 3; dx++)
                for (int dy = -3; dy <= 3; dy++)
                {
                    var c = centre + new Vector2Int(dx, dy);
                    if (Array.IndexOf(occupied, c) >= 0 || !Free(c)) continue;
                    int ring = 99;
                    foreach (var o in occupied)
                        ring = Mathf.Min(ring, Mathf.Max(Mathf.Abs(o.x - c.x), Mathf.Abs(o.y - c.y)));
                    if (ring < 1 || ring > 2) continue;
                    // The ring term only breaks near-ties in favour of the inner ring.
                    float score = (rm.GridToWorld(c.x, c.y) - aim).sqrMagnitude + (c == front ? 100f : 0f) + ring * 0.01f;
                    scored.Add((score, c));
                }
            // Equal scores fall back to x then y, so every screen gets the same seat order.
            scored.Sort((x, y) => x.score == y.score
                ? (x.cell.x == y.cell.x ? x.cell.y.CompareTo(y.cell.y) : x.cell.x.CompareTo(y.cell.x))
                : x.score.CompareTo(y.score));
            for (int i = 0; i < scored.Count && i < 8; i++) visitCells.Add(scored[i].cell);
        }

        /// <summary>
        /// Returns true when the music visit owns this frame's movement. Pets that also want to
        /// visit and have a lower seed (or a lower instance id on equal seeds) each push this pet's
        /// rank up by one. Example: two such pets give rank 2, the third-best seat. A pet ranked
        /// past the seat list gets no spot.
        /// </summary>
        bool UpdateMusicVisit()
        {
            double now = Now;
            long secs = (long)now;
            float frac = (float)(now - secs);
            bool wants = WantsVisit(secs, frac);
            Vector2Int? spot = null;
            if (wants)
            {
                RefreshVisitCells();
                // Rank among the visiting pets by seed: lowest takes the best cell.
                int rank = 0;
                foreach (var p in All)
                    if (p != this && p != null && p.WantsVisit(secs, frac) &&
                        (p.seed < seed || (p.seed == seed && p.GetInstanceID() < GetInstanceID()))) rank++;
                if (rank < visitCells.Count) spot = visitCells[rank];
            }
            // Holding a seat cancels any pending get-up timer.
            if (spot.HasValue) lostAt = -1f;
            else
            {
                if (sitting)
                {
                    // Get up a little later, staggered per pet, when the music stops.
                    if (lostAt < 0) lostAt = Time.time + (wants ? 0f : 0.5f + (seed & 3) * 0.7f);
                    if (Time.time < lostAt) return true;
                    // Zeroing exploreRepathAt lets explore pick a new route immediately after
                    // standing up.
                    sitting = false; visitStarted = false; path.Clear(); exploreRepathAt = 0;
                    return false;
                }
                if (visitStarted) { visitStarted = false; path.Clear(); exploreRepathAt = 0; }
                return false;
            }
            var cur = rm.WorldToGrid(transform.position);
            // The pet keeps walking until it stands on the seat and has finished its queued path.
            if (cur != spot.Value || path.Count > 0)
            {
                sitting = false;
                if (!visitStarted) { visitStarted = true; path.Clear(); }
                // Replans at most once per second; a null route leaves the path empty, so Walk
                // just idles.
                if (path.Count == 0 && Time.time >= visitRepathAt)
                {
                    visitRepathAt = Time.time + 1f;
                    var route = FindPath(cur, spot.Value);
                    if (route != null) foreach (var c in route) path.Enqueue(rm.GridToWorld(c.x, c.y));
                }
                Walk();
                return true;
            }
            // On the seat the pet sits; LateUpdate eases sitAmount towards 1.
            sitting = true;
            Play("Idle");
            Face(visitFocus - transform.position);
            return true;
        }

        /// <summary>
        /// Shared snapshot of the local and remote players, refreshed at most every 0.12 s by
        /// whichever pet asks first.
        /// </summary>
        static readonly List<Walker> walkers = new List<Walker>();
        static float walkersAt = -99;

        /// <summary>
        /// Position flattened to y 0, plus an estimated horizontal velocity.
        /// </summary>
        struct Walker { public Transform t; public Vector3 pos, vel; }

        public bool IsDodging => Time.time < dodgeUntil;

        /// <summary>
        /// Velocity is the position change since the last snapshot divided by the elapsed time.
        /// Example: 0.3 units in 0.15 s gives 2 units per second. New players, or gaps of a second
        /// or more, get zero velocity.
        /// </summary>
        static void RefreshWalkers()
        {
            if (Time.time - walkersAt < 0.12f) return;
            // Velocity lets a pet predict where a walking player is heading.
            var was = new Dictionary<Transform, Vector3>();
            float dt = Time.time - walkersAt;
            foreach (var w in walkers) if (w.t != null) was[w.t] = w.pos;
            walkersAt = Time.time;
            walkers.Clear();
            if (PlayerController.Local != null) Add(PlayerController.Local.transform);
            foreach (var rp in UnityEngine.Object.FindObjectsByType<NorsaVia.Network.RemotePlayer>(FindObjectsSortMode.None))
                if (rp != null) Add(rp.transform);
            void Add(Transform t)
            {
                if (t == null) return;
                Vector3 p = t.position; p.y = 0;
                Vector3 vel = dt < 1f && was.TryGetValue(t, out var o) ? (p - o) / dt : Vector3.zero;
                walkers.Add(new Walker { t = t, pos = p, vel = vel });
            }
        }

        /// <summary>
        /// Cheap test made every 0.15 s. A player within 0.6 of a cell is always dodged, even the
        /// owner. A farther player is dodged if the next 0.6 s of their motion passes within 0.6
        /// cell, except a follower's own owner. Only the first hit is handled.
        /// </summary>
        void CheckDodge()
        {
            // A dodge already under way is not re-aimed.
            if (path.Count > 0 && Time.time < dodgeUntil) return;
            RefreshWalkers();
            // World size of one grid step, so the thresholds scale with the room grid.
            float cell = (rm.GridToWorld(1, 0) - rm.GridToWorld(0, 0)).magnitude;
            Vector3 me = transform.position; me.y = 0;
            foreach (var w in walkers)
            {
                if ((w.pos - me).magnitude >= cell * 0.6f)
                {
                    if (w.t == owner && info.follow && !Staying) continue; // never flee my own player
                    // PREDICT before you dodge: is their next stretch coming through our spot?
                    Vector3 seg = w.vel * 0.6f;
                    // Parameter of the point on the player's predicted stretch closest to the pet,
                    // clamped to the stretch.
                    float kk = seg.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(me - w.pos, seg) / seg.sqrMagnitude) : 0;
                    if ((w.pos + seg * kk - me).magnitude > cell * 0.6f) continue;
                }
                StepAway(w.pos, w.vel); return;
            }
            // Two idle pets on one cell: the higher seed steps aside.
            if (path.Count > 0 || sitting) return;
            Vector2Int mc = rm.WorldToGrid(me);
            foreach (var p in All)
            {
                if (p == this || p == null || p.dog == null || p.path.Count > 0) continue;
                if (rm.WorldToGrid(p.transform.position) != mc) continue;
                // Only pets with a lower seed (or lower instance id on equal seeds) make this one
                // move, so exactly one of a stacked pair steps aside.
                if (p.seed > seed || (p.seed == seed && p.GetInstanceID() > GetInstanceID())) continue;
                Vector3 pw = p.transform.position; pw.y = 0; StepAway(pw, Vector3.zero); return;
            }
        }

        /// <summary>Slide onto a free neighbouring cell AWAY from the player.</summary>
        void StepAway(Vector3 from, Vector3 vel)
        {
            // Flee along the walker's heading when they move, otherwise straight away from them;
            // exact overlap uses seed parity for a direction.
            Vector3 me = transform.position; me.y = 0;
            Vector3 away = vel.sqrMagnitude > 0.01f ? vel.normalized : me - from;
            if (away.sqrMagnitude < 0.0001f) away = seed % 2 == 0 ? Vector3.forward : Vector3.right;
            away.Normalize();
            Vector2Int c = rm.WorldToGrid(me), pick = c;
            float best = float.MinValue;
            foreach (var n in Beside)
            {
                var nc = c + n;
                if (!Free(nc) || TakenByOther(nc)) continue; // never step into someone else's cell
                Vector3 w = rm.GridToWorld(nc.x, nc.y) - from; w.y = 0;
                // Away is the point; sideways off their heading is the best escape.
                float along = Vector3.Dot(w, away);
                // Higher wins. Sideways offset from the flee line counts double, plus plain
                // distance from the walker, so cells off their path score best.
                float score = (w - away * along).magnitude * 2f + w.magnitude;
                if (score > best) { best = score; pick = nc; }
            }
            // No free neighbour means the pet stays and no dodge timer starts.
            if (pick == c) return;
            path.Clear();
            path.Enqueue(rm.GridToWorld(pick.x, pick.y));
            flying = false;
            // The dodge also cancels sitting, visiting and meeting, and forces an explore replan
            // afterwards.
            dodgeUntil = Time.time + 2.5f; // stay out of their way awhile
            sitting = false; visitStarted = false; meetUntil = 0; exploreRepathAt = 0;
        }

        /// <summary>
        /// The cell of the last queued waypoint, or the current cell when the path is empty.
        /// </summary>
        Vector2Int Destination()
        {
            Vector3 dest = transform.position;
            foreach (var wp in path) dest = wp;
            return rm.WorldToGrid(dest);
        }

        /// <summary>
        /// A cell counts as taken when any other pet stands on it or is headed to it.
        /// </summary>
        bool PetOn(Vector2Int c)
        {
            foreach (var p in All)
                if (p != this && p != null && p.rm != null &&
                    (p.rm.WorldToGrid(p.transform.position) == c || p.Destination() == c)) return true;
            return false;
        }

        bool TakenByOther(Vector2Int c)
        {
            foreach (var w in walkers)
                if (w.t != null && rm.WorldToGrid(w.pos) == c) return true; // a PLAYER is standing there
            return PetOn(c);
        }

        /// <summary>
        /// Free decides which cells are passable and the room's step rule decides moves between
        /// them; a null result means no route, and callers leave the pet where it is.
        /// </summary>
        List<Vector2Int> FindPath(Vector2Int from, Vector2Int to) =>
            CellPathfinder.FindPath(from, to, Free, rm != null ? rm.CanStep : null);

        /// <summary>
        /// Walkable means a valid room cell not blocked by furniture; cafe pets also avoid the
        /// door, the cell in front of it and the local player's cell.
        /// </summary>
        bool Free(Vector2Int c) =>
            rm.IsValidCell(c.x, c.y) &&
            (placement == null || !placement.IsCellBlocked(c.x, c.y)) &&
            // Cafe pets never wander onto the door / front-of-door / live-player cells.
            (!IsCafe || (c != rm.DoorCell && c != rm.DoorFrontCell && c != playerCell));

        /// <summary>Topmost CAFE PET under a screen ray, or null — for right-click owner info.</summary>
        public static PetActor CafeUnder(Ray ray)
        {
            // Returns the first cafe pet in All whose collider the ray hits.
            foreach (var p in All)
                if (p != null && p.IsCafe && p.ContainsRay(ray)) return p;
            return null;
        }

        /// <summary>
        /// The mood icon is a separate root object, not a child of the pet, so it must be destroyed
        /// here.
        /// </summary>
        void OnDestroy()
        {
            if (mood != null) Destroy(mood); // don't leak a floating icon if the pets are respawned
        }

        /// <summary>
        /// The order below sets priority: each earlier branch that returns wins this frame.
        /// </summary>
        void Update()
        {
            if (dog == null || rm == null) return;
            if (IsCafe)
            {
                var local0 = PlayerController.Local;
                // Refreshed each frame so Free keeps cafe pets off the local player's cell.
                playerCell = local0 != null ? rm.WorldToGrid(local0.transform.position) : new Vector2Int(int.MinValue, 0);
            }
            // Chatter uses fixed 9 s Unix-second slots, not the pet's own slot timeline. About 1
            // slot in 30 passes the hash, and a 120 s cooldown on top keeps it rare.
            long slot = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / (long)SlotSeconds;
            if (slot != lastWuffSlot && TalkHash(slot) % 30 == 0 && Time.time - lastSayAt > 120)
            {
                lastWuffSlot = slot;
                Say(PetState.Sound(info.kind));
            }
            else lastWuffSlot = slot;
            // Dodge checks run at most every 0.15 s.
            if (Time.time >= nextDodgeCheck) { nextDodgeCheck = Time.time + 0.15f; CheckDodge(); }
            // A dodge overrides a happy pause and moves at 1.4 times pace.
            if (Time.time < dodgeUntil) { happyUntil = 0; Walk(1.4f); return; } // stepping out of a player's way
            if (Time.time < happyUntil) return;
            UpdateMeeting();
            // A follower whose player walks off leaves the meeting.
            bool followUp = info.follow && !Staying && owner != null
                && Vector3.Distance(owner.position, transform.position) > 2.5f;
            // A meeting holds the pet in place unless it follows an owner who has walked more than
            // 2.5 units off.
            if (Time.time < meetUntil && !followUp)
            {
                // Drifts to the meeting spot at 0.6 times base speed.
                transform.position = Vector3.MoveTowards(transform.position, meetSpot, Speed * 0.6f * Time.deltaTime);
                if (meetPartner != null) Face(meetPartner.transform.position - transform.position);
                return;
            }
            // A visit that returns true has already walked this frame.
            if (UpdateMusicVisit()) return;
            if (info.follow && !Staying) UpdateFollow();
            else UpdateExplore(Now);
            Walk();
        }

        /// <summary>
        /// Runs after movement, so pose changes here sit on top of this frame's position.
        /// </summary>
        void LateUpdate()
        {
            // On rooms with height levels the pet eases onto the surface height of its cell.
            if (rm != null && rm.HasLevels)
            {
                Vector3 q = transform.position;
                float sy = rm.HeightAt(q);
                if (Mathf.Abs(q.y - sy) > 0.001f)
                    transform.position = new Vector3(q.x, Mathf.MoveTowards(q.y, sy, 3f * Time.deltaTime + (Mathf.Abs(q.y - sy) > 0.5f ? 10f : 0)), q.z);
            }
            if (dog == null) return;
            // Flight lift is recomputed from the remaining path before the pose is written.
            UpdateFlyHeight();
            float target = sitting ? 1f : 0f;
            // Fully standing: only the lift is written, and flyWasUp lets the frame where it
            // reaches 0 restore the base position once.
            if (sitAmount == target && target == 0f)
            {
                // Still walking: only the flight lift shows.
                if (flyH > 0 || flyWasUp) { dog.transform.localPosition = dogBasePos + new Vector3(0, flyH, 0); flyWasUp = flyH > 0; }
                return;
            }
            // A full sit or stand takes 0.45 s.
            sitAmount = Mathf.MoveTowards(sitAmount, target, Time.deltaTime / 0.45f);
            var t = dog.transform;
            // Fully stood up again: the exact base pose is restored.
            if (sitAmount <= 0) { t.localPosition = dogBasePos; t.localRotation = dogBaseRot; t.localScale = dogBaseScale; return; }
            // The whole pet BOBS to the beat — a smooth up-down with a small sway.
            float phi = Time.time * BeatsPerSecond * 2 * Mathf.PI + (((uint)(seed * -1640531535) >> 24) / 256f) * Mathf.PI * 2;
            // The sway reaches ±9 degrees and the bob 0.05 units at full sit. At 2 beats per
            // second, the half-phase sine sways once a second, and its absolute value bobs twice.
            float wob = Mathf.Sin(phi * 0.5f) * 9f * sitAmount;
            float bob = Mathf.Abs(Mathf.Sin(phi * 0.5f)) * 0.05f * sitAmount;
            // Lying down: slightly flatter, slightly wider, with a slow breath-pulse.
            float SquishOf = Kind == "snake" ? 0.94f : 0.8f;
            // A ±4% breath pulse on height, at the beat frequency.
            float settle = Mathf.Lerp(1f, SquishOf, sitAmount) * (1 + 0.04f * Mathf.Sin(phi) * sitAmount);
            dog.transform.localPosition = dogBasePos + new Vector3(0, bob, 0);
            dog.transform.localRotation = dogBaseRot * Quaternion.Euler(0, 0, wob);
            // Width and depth grow up to 6% as the pet settles.
            dog.transform.localScale = new Vector3(
                dogBaseScale.x * Mathf.Lerp(1f, 1.06f, sitAmount),
                dogBaseScale.y * settle,
                dogBaseScale.z * Mathf.Lerp(1f, 1.06f, sitAmount));
        }

        // --- Owls actually fly: long hops, not follow speed ---
        public bool IsFlying => flyH > 0.05f;

        /// <summary>
        /// Arc height per route: the whole dog group is lifted while a long path lasts,
        /// then eases down on landing.
        /// </summary>
        void UpdateFlyHeight()
        {
            // Horizontal length of the remaining route, measured from the pet through every
            // waypoint.
            float dist = 0;
            Vector3 prev = transform.position;
            foreach (var p in path) { dist += Vector3.Distance(new Vector3(prev.x, 0, prev.z), new Vector3(p.x, 0, p.z)); prev = p; }
            // Lift is 0.6 per unit of remaining route, capped at 1.1. Example: 1 unit left gives
            // 0.6 and 3 units give 1.1. It is 0 when not flying or with no path.
            float target = flying && path.Count > 0 ? Mathf.Min(FlyTop, dist * 0.6f) : 0f;
            // Eases at 1.6 units per second, so landing follows the shrinking route.
            flyH = Mathf.MoveTowards(flyH, target, Time.deltaTime * 1.6f);
        }

        /// <summary>
        /// Keeps the pet at its follow spot beside the owner, and snaps it over when the owner is
        /// too far or on an unreachable island. Routes are recomputed at most every 0.6 s.
        /// </summary>
        void UpdateFollow()
        {
            if (owner == null) return;
            // Follow keeps the pet on its own level; the owner's Y is not used.
            Vector3 want = new Vector3(owner.position.x, rm != null && rm.HasLevels ? transform.position.y : 0f, owner.position.z);
            float gap = Vector3.Distance(transform.position, want);
            // A gap this wide is no longer "follow" — SNAP it back beside its player.
            if (gap > 9f)
            {
                // Snapped to just behind the owner, with the route dropped.
                transform.position = want + new Vector3(-0.6f, 0, -0.6f);
                path.Clear();
                return;
            }
            var ownerCell = rm.WorldToGrid(want);
            // The player is on another island: no path can reach them, so snap beside them.
            if (rm.IslandCount > 1 && !rm.SameIsland(ownerCell, rm.WorldToGrid(transform.position)))
            {
                Vector3 mappedPos = rm.GridToWorld(ownerCell.x, ownerCell.y);
                transform.position = mappedPos + new Vector3(-0.5f, 0, -0.5f);
                path.Clear();
                return;
            }
            // The owner's cell plus a per-pet deterministic slot, so a group of pets settles
            // around the player instead of stacking in one spot.
            var goal = ownerCell + FollowSpots[followSlot % FollowSpots.Length];
            // The follow spot is used only when it is walkable, free of pets, on the owner's level
            // and not a stair. Otherwise the pet heads for the owner's cell itself.
            bool close = Free(goal) && !PetOn(goal) && rm.LevelOf(goal) == rm.LevelOf(ownerCell) && !rm.IsStairCell(goal);
            Vector2Int pick = close ? goal : ownerCell;
            var petCell = rm.WorldToGrid(transform.position);
            // Arrived means standing on the spot, or, when heading for the owner, within 1.1
            // units.
            if (close ? petCell == goal : gap < 1.1f)
            {
                // Leftover steps are dropped only once within 0.8 units, so the pet does not stop
                // short far away.
                if (!close && path.Count > 0 && gap < 0.8f) path.Clear(); // arrived — stop
                return;
            }
            if (Time.time < repathAt) return;
            repathAt = Time.time + 0.6f;
            var route = FindPath(petCell, pick);
            // Read before the path is cleared, so an owl already in the air stays flying across
            // replans.
            bool wasFlying = flying && path.Count > 0;
            path.Clear();
            if (route == null) return;
            // Trim the last step ONLY when it IS the owner's cell.
            if (!close && route.Count > 0) route.RemoveAt(route.Count - 1);
            foreach (var c in route) path.Enqueue(rm.GridToWorld(c.x, c.y));
            // A following owl flies when it already was, or when the route is long enough.
            flying = Kind == "owl" && (wasFlying || route.Count >= 4);
        }

        /// <summary>
        /// Called on both pets with the same feeling. Pets already 0.6 or more apart stay put;
        /// closer ones each move 0.4 units from the midpoint on their own side, ending about 0.8
        /// apart.
        /// </summary>
        void Meet(PetActor other, string feeling)
        {
            path.Clear();
            Vector3 away = transform.position - other.transform.position;
            away.y = 0;
            // Exact overlap: the higher seed goes right, the other left.
            if (away.magnitude < 0.05f) away = seed > other.seed ? Vector3.right : Vector3.left;
            Vector3 mid = (transform.position + other.transform.position) * 0.5f;
            meetSpot = away.magnitude >= 0.6f
                ? transform.position // far apart already: just have the moment here
                : mid + away.normalized * 0.4f;
            meetSpot.y = 0;
            meetPartner = other;
            Face(other.transform.position - transform.position);
            meetUntil = Time.time + MoodSeconds;
            // Angry meetings and cafe pets skip the happy animation.
            if (feeling != "angry" && !IsCafe && anim != null
                && anim["Happy"] != null)
            {
                anim.Stop();
                anim.Play("Happy");
                anim.CrossFadeQueued("Idle", 0.3f);
            }
            if (mood != null) Destroy(mood);
            mood = new GameObject("PetMood");
            // Starts nearly invisible so UpdateMeeting can pop it in.
            mood.transform.localScale = Vector3.one * 0.001f;
            mood.transform.position = transform.position + Vector3.up * 0.92f;
            var sr = mood.AddComponent<SpriteRenderer>();
            sr.sprite = PetMoodIcons.Get(feeling);
            // High sorting order keeps the icon over other sprites.
            sr.sortingOrder = 198;
            moodUntil = Time.time + MoodSeconds;
        }
        /// <summary>
        /// First animates the mood icon, then at most every 0.5 s looks for a meeting. It waits
        /// while this pet is walking or sitting, and allows one meeting per 14 s slot with the
        /// first idle pet within range that has not met this slot.
        /// </summary>
        void UpdateMeeting()
        {
            if (mood != null)
            {
                if (Time.time > moodUntil) { Destroy(mood); mood = null; }
                else
                {
                    float life = moodUntil - Time.time;
                    float a = MoodSeconds - life;
                    // Grows over 0.18 s with up to 15% overshoot, and shrinks in the last 0.25 s.
                    // Example: halfway through pop-in the scale is 0.2 × (0.5 + 0.15) = 0.13.
                    float pop = Mathf.Min(1f, a / 0.18f);            // quick pop-in
                    float scale = 0.2f * (pop + 0.15f * Mathf.Sin(pop * Mathf.PI)) * Mathf.Min(1f, life / 0.25f);
                    mood.transform.localScale = Vector3.one * Mathf.Max(0.001f, scale);
                    mood.transform.position = transform.position + Vector3.up * (0.92f + 0.04f * Mathf.Sin(a * 3f));
                    // Copying the camera rotation keeps the sprite facing the view.
                    if (Camera.main != null) mood.transform.rotation = Camera.main.transform.rotation;
                }
            }
            if (Time.time < nextMeetCheck || path.Count > 0 || sitting) return;
            nextMeetCheck = Time.time + 0.5f;
            long slot = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / (long)MeetSlotSeconds;
            if (slot == lastMeetSlot) return;
            foreach (var other in All)
            {
                if (other == this || other == null || other.dog == null || other.path.Count > 0) continue;
                if (other.lastMeetSlot == slot) continue;
                if ((other.transform.position - transform.position).magnitude > MeetRange) continue;
                // Xor of the two seeds is the same from either side, so both pets and all screens
                // get the same roll for the slot.
                int r = (int)(unchecked((uint)((seed ^ other.seed) + unchecked((int)((uint)slot * 2654435761))))
                              % 100);
                // 0–54 heart (55%), 55–79 star (25%), 80–99 angry (20%).
                string feeling = r < 55 ? "heart" : r < 80 ? "star" : "angry";
                // Both pets are marked for this slot so neither starts a second meeting in it.
                lastMeetSlot = other.lastMeetSlot = slot;
                Meet(other, feeling);
                other.Meet(this, feeling);
                return;
            }
        }

        /// <summary>
        /// Staying pets explore even with follow on.
        /// </summary>
        bool Explores => !info.follow || Staying;

        /// <summary>
        /// Mostly a cell near home (70%), picked by a seed+slot hash so every screen agrees;
        /// otherwise the goal of an earlier slot, falling back to home itself.
        /// </summary>
        Vector2Int OwnGoal(long slot, int depth = 0)
        {
            // The home cell is the centre of the search.
            var home = rm.WorldToGrid(info.home);
            // The same slot and seed give the same random sequence, and so the same goal.
            var r = new System.Random(unchecked((int)(slot * 7919)) ^ seed);
            // In 7 of 10 slots it tries up to 12 offsets within ±4 cells of home and takes the
            // first free one.
            if (r.Next(10) < 7)
                for (int i = 0; i < 12; i++)
                {
                    var c = home + new Vector2Int(r.Next(-4, 5), r.Next(-4, 5));
                    if (Free(c)) return c;
                }
            // Otherwise it reuses an earlier slot's goal, up to five slots back, then home itself,
            // which is used without a Free check.
            return depth < 5 ? OwnGoal(slot - 1, depth + 1) : home;
        }

        Vector2Int SlotGoal(double now)
        {
            // The base goal for this pet's current slot.
            long slot = MySlot(now);
            // The random below uses OwnGoal's seed, so its first draw is 7 or 8 exactly in slots
            // where OwnGoal skipped the near-home search.
            var goal = OwnGoal(slot);
            // Sometimes stand next to the nearest other explorer's goal instead.
            if (new System.Random(unchecked((int)(slot * 7919)) ^ seed).Next(10) is >= 7 and < 9)
            {
                PetActor other = null;
                // Only other explorers' goals within 7 cells (squared distance under 49) and not
                // identical count; ties go to the lower seed.
                float bd = 7 * 7;
                foreach (var p in All)
                {
                    if (p == this || p == null || p.rm == null || !p.Explores) continue;
                    var d = p.OwnGoal(p.MySlot(now)) - goal;
                    float dist = d.sqrMagnitude;
                    if (dist > 0 && (dist < bd || (dist == bd && other != null && p.seed < other.seed)))
                        { bd = dist; other = p; }
                }
                if (other != null)
                {
                    // It takes the first free cell beside that goal; with none free the pet keeps
                    // its own goal.
                    var oc = other.OwnGoal(other.MySlot(now));
                    foreach (var n in Beside)
                        if (Free(oc + n)) { goal = oc + n; break; }
                }
            }
            // Same goal as a lower-seed explorer: take a cell beside it.
            foreach (var p in All)
            {
                // Only the first lower-seed explorer with the same goal is handled; this pet moves
                // to the first free neighbour, so the lower seed keeps the cell.
                if (p == this || p == null || p.rm == null || !p.Explores || p.seed >= seed || p.OwnGoal(p.MySlot(now)) != goal) continue;
                foreach (var n in Beside)
                    if (Free(goal + n)) { goal += n; break; }
                break;
            }
            return goal;
        }

        void UpdateExplore(double now)
        {
            // A new goal is planned only after the current route is used up.
            if (path.Count > 0) return;
            long slot = MySlot(now);
            var cur = rm.WorldToGrid(transform.position);
            // Planning uses wall-clock time, so a pet that starts late still heads where others
            // see it going.
            var goal = SlotGoal(now);
            // Goal taken by another pet: use a free cell beside it (or stay put).
            if (goal != cur && PetOn(goal))
                foreach (var n in Beside)
                {
                    var t = goal + n;
                    // Staying where it is counts as an acceptable alternative; with no free
                    // neighbour the occupied goal is kept.
                    if (t == cur || (Free(t) && !PetOn(t))) { goal = t; break; }
                }
            // Already at the goal: once per slot, TalkHash picks sniffing, looking around or plain
            // idle.
            if (goal == cur)
            {
                if (slot != lastSlot) // the wander slot turned with nowhere to go: do something in place
                {
                    lastSlot = slot;
                    switch (TalkHash(slot) % 3)
                    {
                        case 0: Play("Idle_Sniff", 0.25f); break;
                        case 1: Play("Idle_LookAround", 0.25f); break;
                        default: Play("Idle", 0.25f); break;
                    }
                }
                return;
            }
            // Replans at most once a second.
            if (Time.time < exploreRepathAt) return; // no A* storm while another pet holds the goal
            exploreRepathAt = Time.time + 1f;
            // Marks the slot handled, so reaching the goal later in the same slot plays no idle
            // variant.
            lastSlot = slot;
            var route = FindPath(cur, goal);
            // A null route leaves the pet standing until the next replan.
            if (route != null) foreach (var c in route) path.Enqueue(rm.GridToWorld(c.x, c.y));
            // An owl flies on routes of three or more steps in about half the slots, decided by
            // hash parity so screens agree.
            flying = Kind == "owl" && route != null && route.Count >= 3 && TalkHash(slot + 7) % 2 == 0;
        }

        void Walk(float pace = 1f)
        {
            // With no path: flying ends, the Fly clip holds until the lift drops, then Walk or Fly
            // gives way to Idle. Other clips, such as Happy, finish on their own.
            if (path.Count == 0)
            {
                flying = false;
                if (flyH > 0.05f) { Play("Fly", 0.15f); return; }
                if (anim != null)
                {
                    bool moving = anim.IsPlaying("Walk") || anim.IsPlaying("Fly");
                    if (moving || !anim.isPlaying) Play("Idle", 0.2f);
                }
                return;
            }
            Vector3 next = path.Peek();
            Vector3 me = transform.position;
            Vector3 to = new Vector3(next.x - me.x, 0, next.z - me.z);
            // Within 0.04 units the waypoint is dropped, and movement resumes next frame.
            if (to.magnitude < 0.04f) { path.Dequeue(); return; }
            // Flying covers ground faster.
            if (flying) pace *= 1.5f;
            // Moves only across the ground; with levels LateUpdate handles height, otherwise y is
            // pinned to 0.
            transform.position = Vector3.MoveTowards(me, new Vector3(next.x, rm != null && rm.HasLevels ? me.y : 0, next.z), speed * pace * Time.deltaTime);
            Quaternion want = Quaternion.LookRotation(to.normalized) * Quaternion.Euler(0, 0, 0);
            // Facing eases instead of snapping to each step's angle.
            transform.rotation = Quaternion.Slerp(transform.rotation, want, 10f * Time.deltaTime);
            // Fly plays while airborne or still lifted, Walk otherwise.
            Play(flying || flyH > 0.05f ? "Fly" : "Walk", 0.15f);
        }
    }
}
