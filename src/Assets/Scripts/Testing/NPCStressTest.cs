/*
 * Spawns a batch of animated characters into the room so frame rate can be watched under load, and
 * removes them on the same key. Update reads F3 to start or stop and, while active, F5–F8 to flip
 * four feature flags, then drives every NPC through UpdateNPCs each frame. Each NPC record holds
 * its own timers for the next move, chat line and idle swap, plus its own PlayableGraph, which
 * PlayAnimation rewires whenever the clip changes. StartStressTest must run before the spawn and
 * clip helpers are used, because it finds RoomManager and ChatManager and loads allClips.
 * StopStressTest destroys every graph and object it created, and OnGUI draws the frame rate and
 * flag states.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using System.Collections.Generic;
using NorsaVia.Room;
using NorsaVia.Chat;

namespace NorsaVia.Testing
{
    /// <summary>
    /// Stress test: Spawns 30 NPCs with random animations, movement, chat, and rendering
    /// Press F3 to toggle stress test mode (stopping removes all NPCs)
    /// 
    /// Test options:
    /// - F5: Toggle NPC animations
    /// - F6: Toggle NPC chat bubbles
    /// - F7: Toggle NPC random movement
    /// - F8: Toggle NPC rendering (visibility)
    /// </summary>
    public class NPCStressTest : MonoBehaviour
    {
        /// <summary>
        /// Kept below npcNames.Length (50), so index % npcNames.Length gives every NPC a distinct
        /// name.
        /// </summary>
        private const int NPC_COUNT = 30;
        /// <summary>
        /// Filled by SpawnNPC and emptied by StopStressTest. An NPC whose model prefab fails to
        /// load is never added, so Count can be below NPC_COUNT.
        /// </summary>
        private readonly List<NPCInstance> npcs = new List<NPCInstance>();
        private bool isActive = false;
        private RoomManager roomManager;
        private ChatManager chatManager;
        
        // Test toggles
        private bool enableAnimations = true;
        /// <summary>
        /// The chat and movement flags only gate work in UpdateNPCs. The animation and rendering
        /// flags also act at once on existing NPCs in Update.
        /// </summary>
        private bool enableChat = true;
        private bool enableMovement = true;
        private bool enableRendering = true;
        
        // FPS tracking
        private float fps = 0f;
        /// <summary>
        /// Time.time after which OnGUI takes a new frame-rate sample.
        /// </summary>
        private float fpsUpdateTime = 0f;
        
        // NPC names for variety
        private static readonly string[] npcNames = new string[]
        {
            "Alice", "Bob", "Charlie", "Diana", "Eve", "Frank", "Grace", "Henry",
            "Ivy", "Jack", "Kate", "Leo", "Mia", "Noah", "Olivia", "Paul",
            "Quinn", "Ryan", "Sara", "Tom", "Uma", "Victor", "Wendy", "Xavier",
            "Yuki", "Zoe", "Alex", "Beth", "Carl", "Donna", "Eric", "Fiona",
            "Greg", "Holly", "Ivan", "Julia", "Kevin", "Lisa", "Mark", "Nancy",
            "Oscar", "Paula", "Quentin", "Rachel", "Steve", "Tina", "Ulrich", "Vera",
            "Will", "Xena"
        };
        
        // Chat messages for variety
        private static readonly string[] chatMessages = new string[]
        {
            "Hello everyone!", "Nice cafe!", "Love the vibes here", "Anyone want coffee?",
            "This place is cozy", "Great atmosphere!", "Hey there!", "How's it going?",
            "Beautiful day!", "I love indie games", "Working on my project", "Need more caffeine",
            "The music is great", "So relaxing here", "Cool place!", "Hi friends!",
            "What's up?", "Nice to meet you all"
        };
        
        /// <summary>
        /// Loaded in StartStressTest and read by GetWalkClip and GetRandomIdleClip.
        /// Resources.LoadAll returns an empty array when nothing is found, which those helpers turn
        /// into a null clip.
        /// </summary>
        private AnimationClip[] allClips;
        
        private void Update()
        {
            // Toggle stress test
            if (Input.GetKeyDown(KeyCode.F3))
            {
                if (!isActive)
                {
                    StartStressTest();
                }
                else
                {
                    StopStressTest();
                }
            }
            
            // Toggle animations
            if (isActive && Input.GetKeyDown(KeyCode.F5))
            {
                enableAnimations = !enableAnimations;
                Debug.Log($"[NPCStressTest] Animations: {enableAnimations}");
                
                // Stop/start animations on all NPCs
                foreach (var npc in npcs)
                {
                    // NPCs spawned without an Animator keep a default, invalid graph and are
                    // skipped. Stop and Play act on the whole graph, so a stopped NPC keeps its
                    // current clip for when animations return.
                    if (npc.graph.IsValid())
                    {
                        if (enableAnimations)
                            npc.graph.Play();
                        else
                            npc.graph.Stop();
                    }
                }
            }
            
            // Toggle chat
            if (isActive && Input.GetKeyDown(KeyCode.F6))
            {
                enableChat = !enableChat;
                Debug.Log($"[NPCStressTest] Chat: {enableChat}");
            }
            
            // Toggle movement
            if (isActive && Input.GetKeyDown(KeyCode.F7))
            {
                enableMovement = !enableMovement;
                Debug.Log($"[NPCStressTest] Movement: {enableMovement}");
            }
            
            // Toggle rendering
            if (isActive && Input.GetKeyDown(KeyCode.F8))
            {
                enableRendering = !enableRendering;
                Debug.Log($"[NPCStressTest] Rendering: {enableRendering}");
                
                // Hide/show the model GameObject, not the root
                foreach (var npc in npcs)
                {
                    if (npc.model != null)
                    {
                        // Only the child model is toggled, so the root keeps moving and chatting
                        // while hidden and reappears wherever it has got to.
                        npc.model.SetActive(enableRendering);
                    }
                }
            }
            
            // Update NPCs
            if (isActive)
            {
                UpdateNPCs();
            }
        }
        
        private void StartStressTest()
        {
            isActive = true;
            
            // Find managers
            roomManager = Object.FindFirstObjectByType<RoomManager>();
            chatManager = Object.FindFirstObjectByType<ChatManager>();
            
            // Load animation clips
            allClips = Resources.LoadAll<AnimationClip>("Characters/MintyKit/Character/Character_All");
            
            // Spawn NPCs
            for (int i = 0; i < NPC_COUNT; i++)
            {
                SpawnNPC(i);
            }
            
            Debug.Log($"[NPCStressTest] Spawned {npcs.Count} NPCs for stress testing");
        }
        
        private void StopStressTest()
        {
            isActive = false;
            
            // Cleanup NPCs
            foreach (var npc in npcs)
            {
                // A PlayableGraph is not owned by the GameObject, so each one is destroyed
                // explicitly before its object.
                if (npc.graph.IsValid())
                {
                    npc.graph.Destroy();
                }
                // Unity's null check is also true for objects already destroyed elsewhere.
                if (npc.gameObject != null)
                {
                    Destroy(npc.gameObject);
                }
            }
            
            npcs.Clear();
            Debug.Log("[NPCStressTest] Stopped stress test, removed all NPCs");
        }
        
        private void SpawnNPC(int index)
        {
            if (roomManager == null) return;
            
            // Get random valid position in room
            Vector2Int gridPos = GetRandomValidCell();
            // GetRandomValidCell can fall back to (0,0), so several NPCs may start on the same
            // cell.
            Vector3 worldPos = roomManager.GridToWorld(gridPos.x, gridPos.y);
            
            // Create NPC GameObject
            GameObject npcObj = new GameObject($"NPC_{npcNames[index % npcNames.Length]}_{index}");
            npcObj.transform.position = worldPos;
            
            // Load character model
            var modelPrefab = Resources.Load<GameObject>("Characters/MintyKit/Character/Character_All");
            if (modelPrefab != null)
            {
                var model = Object.Instantiate(modelPrefab, npcObj.transform);
                model.transform.localPosition = Vector3.zero;
                model.transform.localScale = Vector3.one * 0.5f;
                
                // Random rotation (0-7 * 45 degrees) - facing away from isometric camera
                float randomAngle = 180f + (Random.Range(0, 8) * 45f);
                Quaternion yawRotation = Quaternion.Euler(0f, randomAngle, 0f);
                
                // Isometric tilt
                Quaternion isoTiltRotation = Quaternion.Euler(-30f, 0f, 0f);
                // A quaternion product applies the right-hand rotation first, so the model is
                // yawed about Y and then tilted by the fixed -30° about X.
                model.transform.rotation = isoTiltRotation * yawRotation;
                
                // Get animator
                var animator = model.GetComponentInChildren<Animator>();
                if (animator != null)
                {
                    // Disable Root Motion - critical for mathematical grid movement
                    animator.applyRootMotion = false;
                    
                    // Always animate, even when off camera
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }
                
                // Randomize appearance (hair, skin, clothes, accessories)
                RandomizeAppearance(model);
                
                // Create NPC instance
                var npc = new NPCInstance
                {
                    gameObject = npcObj,
                    model = model,
                    animator = animator,
                    name = npcNames[index % npcNames.Length],
                    currentGridPos = gridPos,
                    targetGridPos = gridPos,
                    nextMoveTime = Time.time + Random.Range(1f, 5f),
                    nextChatTime = Time.time + Random.Range(5f, 30f),
                    nextAnimTime = Time.time + Random.Range(2f, 10f),
                    moveSpeed = Random.Range(0.8f, 1.5f)
                };
                
                // Setup animation
                if (animator != null && allClips.Length > 0)
                {
                    // Built only when there is an Animator and at least one clip. Otherwise graph
                    // stays invalid and PlayAnimation returns early for this NPC.
                    npc.graph = PlayableGraph.Create($"NPC_{index}");
                    // GameTime follows Time.timeScale, so scaling time down also slows these
                    // graphs.
                    npc.graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
                    var output = AnimationPlayableOutput.Create(npc.graph, "Animation", animator);
                    
                    // Start with random idle
                    var clip = GetRandomIdleClip();
                    // The start clip is created directly, so currentClip stays null until the
                    // first PlayAnimation call, and the manual rewind in UpdateNPCs does not apply
                    // until then.
                    npc.currentPlayable = AnimationClipPlayable.Create(npc.graph, clip);
                    output.SetSourcePlayable(npc.currentPlayable);
                    npc.graph.Play();
                }
                
                // Added even without an Animator, so such NPCs still move and chat.
                npcs.Add(npc);
            }
        }
        
        // Randomize NPC appearance using MintyKit checklist parts and Swatch Colours
        private void RandomizeAppearance(GameObject model)
        {
            // Skintone: 1-6.png
            int skinIndex = Random.Range(1, 7);
            Texture2D skintex = Resources.Load<Texture2D>($"Characters/MintyKit/Textures/Skintone_{skinIndex}");
            
            // Haircolour: 01-09.png
            int hairIndex = Random.Range(1, 10);
            // D2 pads the index to two digits, so 7 becomes "07".
            Texture2D hairtex = Resources.Load<Texture2D>($"Characters/MintyKit/Textures/Haircolour/Haircolour_{hairIndex:D2}");
            
            // Swatch Colours: clothes
            string[] swatchNames = new string[] { "Matcha", "Espresso", "Latte", "Caramel", "Mocha", "Vanilla" };
            string topColor = swatchNames[Random.Range(0, swatchNames.Length)];
            string botColor = swatchNames[Random.Range(0, swatchNames.Length)];
            
            // Any texture that fails to load stays null, and the matching material slots below
            // keep their own texture.
            Texture2D toptex = Resources.Load<Texture2D>($"Characters/MintyKit/Textures/Swatch Colours/{topColor}");
            Texture2D bottex = Resources.Load<Texture2D>($"Characters/MintyKit/Textures/Swatch Colours/{botColor}");

            // Configure mesh renderers by categorizing them specifically
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>();
            List<Renderer> hairs = new List<Renderer>();
            List<Renderer> tops = new List<Renderer>();
            List<Renderer> bottoms = new List<Renderer>();
            List<Renderer> shoes = new List<Renderer>();

            // First pass: categorize renderers
            foreach (var rend in renderers)
            {
                // Only the text before the first dot is used, so a name like "Top_A.001" sorts
                // into tops just as "Top_A" does.
                string baseName = rend.gameObject.name.Split('.')[0];
                if (baseName.StartsWith("Hair_")) hairs.Add(rend);
                else if (baseName.StartsWith("Top_")) tops.Add(rend);
                else if (baseName.StartsWith("Legs_")) bottoms.Add(rend);
                else if (baseName.StartsWith("Shoes_")) shoes.Add(rend);
            }

            // Randomly pick single active accessory per slot
            int activeHairIndex = Random.value > 0.3f ? Random.Range(0, hairs.Count) : -1;
            int activeTopIndex = tops.Count > 0 ? Random.Range(0, tops.Count) : -1;
            int activeBotIndex = bottoms.Count > 0 ? Random.Range(0, bottoms.Count) : -1;
            int activeShoeIndex = shoes.Count > 0 ? Random.Range(0, shoes.Count) : -1;

            // One block is reused for every slot. Each slot first reads the renderer's current
            // values with GetPropertyBlock and then sets the texture, so the shared materials
            // themselves are never modified.
            var block = new MaterialPropertyBlock();

            // Second pass: apply toggles and textures
            foreach (var rend in renderers)
            {
                string baseName = rend.gameObject.name.Split('.')[0];

                // Beards, and every name ending in _Leaf, are always hidden and receive no
                // texture.
                if (baseName.StartsWith("Beard_"))
                {
                    rend.enabled = false;
                    continue;
                }

                if (baseName.EndsWith("_Leaf"))
                {
                    rend.enabled = false;
                    continue;
                }

                if (baseName.StartsWith("Hair_"))
                {
                    // IndexOf compares by reference, so only the chosen renderer in each slot list
                    // is enabled. Renderers outside the four slots keep the enabled state they
                    // came with.
                    int idx = hairs.IndexOf(rend);
                    rend.enabled = (idx == activeHairIndex);
                }
                else if (baseName.StartsWith("Top_"))
                {
                    int idx = tops.IndexOf(rend);
                    rend.enabled = (idx == activeTopIndex);
                }
                else if (baseName.StartsWith("Legs_"))
                {
                    int idx = bottoms.IndexOf(rend);
                    rend.enabled = (idx == activeBotIndex);
                }
                else if (baseName.StartsWith("Shoes_"))
                {
                    int idx = shoes.IndexOf(rend);
                    rend.enabled = (idx == activeShoeIndex);
                }

                // Apply dynamic property block textures on all ACTIVE renderers
                if (rend.enabled)
                {
                    Material[] mats = rend.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        string matName = mats[i]?.name ?? "";
                        Texture2D targetTex = null;

                        // The first matching name wins in this order, so a material whose name
                        // contains both "Skin" and "Hair" gets the skin texture. Legs and shoes
                        // share the bottom colour.
                        if (matName.Contains("Skin") && skintex != null)
                        {
                            targetTex = skintex;
                        }
                        else if (matName.Contains("Clothes_Top") && toptex != null)
                        {
                            targetTex = toptex;
                        }
                        else if ((matName.Contains("Clothes_Legs") || matName.Contains("Shoes")) && bottex != null)
                        {
                            targetTex = bottex;
                        }
                        else if (matName.Contains("Hair") && hairtex != null)
                        {
                            targetTex = hairtex;
                        }

                        if (targetTex != null)
                        {
                            // Blocks are set per material index, so one renderer can carry
                            // different textures on different slots.
                            rend.GetPropertyBlock(block, i);
                            block.SetTexture("_MainTex", targetTex);
                            rend.SetPropertyBlock(block, i);
                        }
                    }
                }
            }
        }
        
        private void UpdateNPCs()
        {
            // NPCInstance is a class, so field changes made through the loop variable persist in
            // the list.
            foreach (var npc in npcs)
            {
                if (npc.gameObject == null) continue;
                
                // Handle movement
                if (enableMovement)
                {
                    // Random movement (seamless - just update targetGridPos)
                    if (Time.time >= npc.nextMoveTime && !npc.isMoving)
                    {
                        npc.targetGridPos = GetRandomValidCell();
                        // isMoving stays true until arrival. If movement is switched off
                        // meanwhile, the NPC stops where it is, keeps its walk clip because idle
                        // swaps need !isMoving, and heads for the same target when movement
                        // returns.
                        npc.isMoving = true;
                        
                        // Set walking animation if animations enabled
                        if (enableAnimations)
                        {
                            PlayAnimation(npc, GetWalkClip());
                        }
                    }
                    
                    // Move towards target
                    if (npc.isMoving)
                    {
                        // Relies on roomManager being set, which holds because SpawnNPC adds NPCs
                        // only when it found one.
                        Vector3 targetWorldPos = roomManager.GridToWorld(npc.targetGridPos.x, npc.targetGridPos.y);
                        // MoveTowards advances at most moveSpeed × deltaTime and never overshoots
                        // the target.
                        npc.gameObject.transform.position = Vector3.MoveTowards(
                            npc.gameObject.transform.position,
                            targetWorldPos,
                            npc.moveSpeed * Time.deltaTime
                        );
                        
                        // Turn towards movement direction (8-direction snapping every 45°)
                        Vector3 direction = targetWorldPos - npc.gameObject.transform.position;
                        // Within 0.1 units of the target the last facing is kept, so the angle is
                        // not taken from a near-zero vector.
                        if (direction.sqrMagnitude > 0.01f)
                        {
                            // Turns the world x/y direction into one of eight sectors. +x gives (0
                            // + 90) / 45 = 2, so 180 + 90 = 270°, while -y gives 0, so 180°. At
                            // -135° the result is -1, and C#'s % keeps the sign, so the next line
                            // adds 8 to reach 7.
                            int directionIndex = Mathf.RoundToInt((Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg + 90f) / 45f) % 8;
                            if (directionIndex < 0) directionIndex += 8;
                            
                            float snappedAngle = 180f + (directionIndex * 45f);
                            Quaternion faceDirection = Quaternion.Euler(0f, snappedAngle, 0f);
                            Quaternion isoTiltRotation = Quaternion.Euler(-30f, 0f, 0f);
                            npc.model.transform.rotation = isoTiltRotation * faceDirection;
                        }
                        
                        // Check if reached target
                        if (Vector3.Distance(npc.gameObject.transform.position, targetWorldPos) < 0.05f)
                        {
                            npc.isMoving = false;
                            npc.currentGridPos = npc.targetGridPos;
                            npc.nextMoveTime = Time.time + Random.Range(2f, 8f);
                            
                            // Return to idle animation
                            if (enableAnimations)
                            {
                                PlayAnimation(npc, GetRandomIdleClip());
                            }
                        }
                    }
                }
                
                // Handle chat
                if (enableChat && Time.time >= npc.nextChatTime && chatManager != null)
                {
                    // While chat is off, nextChatTime is not advanced, so when chat returns every
                    // overdue NPC speaks on the same frame. After that, each NPC speaks every 3–10
                    // s.
                    string message = chatMessages[Random.Range(0, chatMessages.Length)];
                    chatManager.CreateBubble(npc.name, message, npc.gameObject.transform.position, false, false, null);
                    npc.nextChatTime = Time.time + Random.Range(3f, 10f);
                }
                
                // Handle animation changes (when idle)
                if (enableAnimations)
                {
                    // Idle clips are swapped only while the NPC is standing, every 5–15 s.
                    if (!npc.isMoving && Time.time >= npc.nextAnimTime)
                    {
                        PlayAnimation(npc, GetRandomIdleClip());
                        npc.nextAnimTime = Time.time + Random.Range(5f, 15f);
                    }
                    
                    // Loop current animation
                    if (npc.currentPlayable.IsValid() && npc.currentClip != null)
                    {
                        // Once the playable's time reaches the clip length it is set back to zero,
                        // so the clip starts over even if it is not set to loop.
                        if (npc.currentPlayable.GetTime() >= npc.currentClip.length)
                        {
                            npc.currentPlayable.SetTime(0);
                        }
                    }
                }
            }
        }
        
        private void PlayAnimation(NPCInstance npc, AnimationClip clip)
        {
            // Null clips (no clips loaded) and NPCs without a valid graph are ignored.
            if (clip == null || !npc.graph.IsValid()) return;
            
            npc.currentClip = clip;
            
            // Disconnect old playable and connect a fresh one
            var output = (AnimationPlayableOutput)npc.graph.GetOutput(0);
            if (npc.currentPlayable.IsValid())
            {
                // The old playable is destroyed rather than left in the graph, so each graph holds
                // one clip playable however many swaps happen. Switches are instant, with no
                // blend, and the new clip starts at time 0.
                npc.currentPlayable.Destroy();
            }
            npc.currentPlayable = AnimationClipPlayable.Create(npc.graph, clip);
            
            output.SetSourcePlayable(npc.currentPlayable);
        }
        
        private AnimationClip GetWalkClip()
        {
            foreach (var clip in allClips)
            {
                // Case-insensitive match on "walk_loop". Falls back to the first clip, or to null
                // when no clips were loaded.
                if (clip.name.ToLower().Contains("walk_loop"))
                    return clip;
            }
            return allClips.Length > 0 ? allClips[0] : null;
        }
        
        private AnimationClip GetRandomIdleClip()
        {
            List<AnimationClip> idleClips = new List<AnimationClip>();
            foreach (var clip in allClips)
            {
                string name = clip.name.ToLower();
                // Any name containing idle, wait or stand counts, and a new list is built on every
                // call.
                if (name.Contains("idle") || name.Contains("wait") || name.Contains("stand"))
                    idleClips.Add(clip);
            }
            
            if (idleClips.Count > 0)
                return idleClips[Random.Range(0, idleClips.Count)];
            
            // Fallback to first clip
            return allClips.Length > 0 ? allClips[0] : null;
        }
        
        private Vector2Int GetRandomValidCell()
        {
            if (roomManager == null) return Vector2Int.zero;
            
            // Up to 20 tries with x and y in -5..5, since int Range excludes 6. If no try passes
            // IsValidCell, (0,0) is returned without being checked.
            for (int attempts = 0; attempts < 20; attempts++)
            {
                int x = Random.Range(-5, 6);
                int y = Random.Range(-5, 6);
                
                if (roomManager.IsValidCell(x, y))
                {
                    return new Vector2Int(x, y);
                }
            }
            
            return Vector2Int.zero;
        }
        
        private void OnGUI()
        {
            if (!isActive) return;
            
            // FPS (green >= 50, yellow 30-50, red < 30)
            if (Time.time > fpsUpdateTime)
            {
                // Uses a single frame's deltaTime, sampled at most every 0.5 s and not averaged.
                // For example, a deltaTime of 0.025 gives 40 FPS, shown in yellow.
                fps = 1f / Time.deltaTime;
                fpsUpdateTime = Time.time + 0.5f;
            }
            GUI.color = fps < 30 ? Color.red : (fps < 50 ? Color.yellow : Color.green);
            GUI.Label(new Rect(10, 10, 400, 25), $"NPC Stress Test: {npcs.Count} NPCs | FPS: {fps:F0}");

            GUI.color = Color.white;
            GUI.Label(new Rect(10, 35, 400, 20), "F3=Stop | F5=Anim | F6=Chat | F7=Move | F8=Render");
            
            // Toggle states
            string animState = enableAnimations ? "<color=green>ON</color>" : "<color=red>OFF</color>";
            string chatState = enableChat ? "<color=green>ON</color>" : "<color=red>OFF</color>";
            string moveState = enableMovement ? "<color=green>ON</color>" : "<color=red>OFF</color>";
            string renderState = enableRendering ? "<color=green>ON</color>" : "<color=red>OFF</color>";
            
            // Rich text is enabled on a copy of the label style so the <color> tags in the flag
            // states render as colours.
            GUIStyle style = new GUIStyle(GUI.skin.label);
            style.richText = true;
            GUI.Label(new Rect(10, 55, 500, 20), $"Anim:{animState} Chat:{chatState} Move:{moveState} Render:{renderState}", style);
        }
        
        private void OnDestroy()
        {
            // Runs even if the test never started; with an empty list it only logs.
            StopStressTest();
        }
        
        /// <summary>
        /// graph and currentPlayable stay default, invalid handles for NPCs spawned without an
        /// Animator or clips. model is the child that F8 hides; gameObject is the root that moves.
        /// </summary>
        private class NPCInstance
        {
            public GameObject gameObject;
            public GameObject model;
            public Animator animator;
            public string name;
            public Vector2Int currentGridPos;
            public Vector2Int targetGridPos;
            public bool isMoving;
            public float nextMoveTime;
            public float nextChatTime;
            public float nextAnimTime;
            public float moveSpeed;
            public PlayableGraph graph;
            public AnimationClipPlayable currentPlayable;
            public AnimationClip currentClip;
        }
    }
}
