/*
 * Spawns a crowd of RemotePlayer characters in the current room and keeps them wandering, to load
 * the client for performance measurement. Ensure creates one hidden-from-scene singleton on first
 * use, and Set resizes the crowd by spawning or destroying members at the end of the list. Each
 * Update measures frame timing over one-second windows for Fps and WorstFrameMs, then moves every
 * member whose timer has expired to a random valid cell and sometimes makes it speak a chat
 * bubble. crowd and nextMove are parallel lists that are always grown and shrunk together, so
 * index i refers to the same member in both.
 */
using System.Collections.Generic;
using NorsaVia.Chat;
using NorsaVia.Network;
using NorsaVia.Room;
using UnityEngine;

namespace NorsaVia.Testing
{
    /// <summary>
    /// Synthetic crowd for measuring the in-world 3D client's performance independently of a
    /// real connection: N RemotePlayer characters that drift about the floor and periodically
    /// speak.
    /// </summary>
    public class CrowdTest : MonoBehaviour
    {
        /// <summary>
        /// Set only by Ensure; stays null until the first Ensure or Set call.
        /// </summary>
        public static CrowdTest Instance { get; private set; }

        /// <summary>Crowd members alive right now (0 when the stress test is off).</summary>
        public static int Count => Instance != null ? Instance.crowd.Count : 0;
        /// <summary>Average fps over the last measured second (0 until then).</summary>
        public static float Fps { get; private set; }
        /// <summary>Worst single frame time, in milliseconds, over the last second.</summary>
        public static float WorstFrameMs { get; private set; }

        readonly List<RemotePlayer> crowd = new List<RemotePlayer>();
        /// <summary>
        /// Holds the Time.time at which each member next picks a destination.
        /// </summary>
        readonly List<float> nextMove = new List<float>();
        float fpsTimer;
        float worst;
        int frames;

        static readonly string[] Lines = {
            "hi all", "nice room", "what are you building?", "brb coffee", "lol",
            "shipping today", "anyone tried the jukebox?", "gm" };

        /// <summary>
        /// Creates the GameObject only when no live instance exists; later calls do nothing.
        /// </summary>
        public static void Ensure()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("CrowdTest");
            Instance = go.AddComponent<CrowdTest>();
        }

        /// <summary>Size the crowd to n, spawning or despawning as needed.</summary>
        public static void Set(int n) { Ensure(); Instance.Resize(n); }

        /// <summary>
        /// Makes no change while no RoomManager exists, so a Set issued before the room is built
        /// has no effect until called again.
        /// </summary>
        void Resize(int n)
        {
            RoomManager rm = FindFirstObjectByType<RoomManager>();
            // Room not built yet -- try again next call.
            if (rm == null) return;

            while (crowd.Count > n)
            {
                int last = crowd.Count - 1;
                // A member already destroyed elsewhere is only removed from both lists.
                if (crowd[last] != null) Destroy(crowd[last].gameObject);
                crowd.RemoveAt(last);
                nextMove.RemoveAt(last);
            }
            while (crowd.Count < n)
            {
                Vector2Int start = RandomCell(rm);
                GameObject go = new GameObject("Crowd_" + crowd.Count);
                RemotePlayer rp = go.AddComponent<RemotePlayer>();
                // Random.Range with integers excludes the upper bound, so suffixes run from 1000
                // to 9998.
                rp.Initialize("crowd-" + crowd.Count + "-" + Random.Range(1000, 9999),
                              "Guest_" + Random.Range(1000, 9999), rm.GridToWorld(start.x, start.y));
                crowd.Add(rp);
                // The first move comes one to eight seconds after spawning.
                nextMove.Add(Time.time + Random.Range(1f, 8f));
            }
        }

        /// <summary>
        /// Samples up to 40 random points over the floor rectangle and returns the first valid
        /// cell, falling back to the room's spawn cell.
        /// </summary>
        static Vector2Int RandomCell(RoomManager rm)
        {
            Vector2 max = rm.FloorMax;
            for (int i = 0; i < 40; i++)
            {
                Vector3 p = new Vector3(Random.Range(0f, max.x), 0f, Random.Range(0f, max.y));
                Vector2Int g = rm.WorldToGrid(p);
                if (rm.IsValidCell(g.x, g.y)) return g;
            }
            return rm.GetSpawnPosition();
        }

        void Update()
        {
            // Frame timing.
            frames++;
            fpsTimer += Time.unscaledDeltaTime;
            worst = Mathf.Max(worst, Time.unscaledDeltaTime);
            // Unscaled time keeps the measurement independent of time scale; e.g. 61 frames in
            // 1.02 s give Fps of about 59.8.
            if (fpsTimer >= 1f)
            {
                Fps = frames / fpsTimer;
                WorstFrameMs = worst * 1000f;
                frames = 0;
                fpsTimer = 0f;
                worst = 0f;
            }

            // Timing runs even with no crowd; only the movement part is skipped.
            if (crowd.Count == 0) return;
            RoomManager rm = FindFirstObjectByType<RoomManager>();
            ChatManager chat = FindFirstObjectByType<ChatManager>();
            if (rm == null) return;

            for (int i = 0; i < crowd.Count; i++)
            {
                RemotePlayer rp = crowd[i];
                if (rp == null || Time.time < nextMove[i]) continue;
                // Each later move comes four to twelve seconds after the previous one.
                nextMove[i] = Time.time + Random.Range(4f, 12f);

                Vector2Int cell = RandomCell(rm);
                Vector3 target = rm.GridToWorld(cell.x, cell.y);
                rp.SetTargetPosition(target.x, target.z);

                // About one move in eight also produces a random chat line from this member.
                if (chat != null && Random.value < 0.12f)
                    chat.CreateBubble(rp.DisplayName, Lines[Random.Range(0, Lines.Length)],
                        rp.transform.position, false, false, rp.UserId);
            }
        }
    }
}
