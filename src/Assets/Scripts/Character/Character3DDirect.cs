/*
 * Spawns a customizable character model from Resources under this object and animates it through
 * one PlayableGraph, whose single output is fed by one AnimationClipPlayable at a time; each clip
 * change destroys the old playable and wires in a new one. Start picks the customization, then
 * SpawnModel instantiates the model, grafts the extra face meshes onto its skeleton, loads clips
 * and builds the graph, and SetupMaterials textures everything, in that order. Update then works
 * down a priority chain each frame: the get-up hold, face and mouth updates, choreographed
 * actions, seated clip handling, and finally walk or idle from movement. Movement comes from a
 * PlayerController on the same object when present, otherwise from SetRemoteMovement.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Animations;
using NorsaVia.Player;
using NorsaVia.Furniture;

namespace NorsaVia.Character
{
    /// <summary>
    /// 3D character model attached directly to this object.
    /// No offsets, no child objects of its own besides the model.
    /// Loaded through Resources.Load.
    /// </summary>
    public class Character3DDirect : MonoBehaviour
    {
        /// <summary>
        /// SpawnModel loads the prefab from this Resources path, and LoadAnimationClips loads every
        /// AnimationClip stored under the same path. The model and its clips therefore have to live
        /// in one asset.
        /// </summary>
        [Header("Model Settings")]
        [SerializeField] private string modelPath = "Characters/MintyKit/Character/Character_All";
        /// <summary>
        /// Uniform scale written to the instance's localScale. At 0.8 the model is drawn at 80% of
        /// its prefab size.
        /// </summary>
        [SerializeField] private float modelScale = 0.8f;
        /// <summary>
        /// Added to every yaw that ApplyRotation and SetFacingDirection compute. With 180, facing
        /// index 2 gives 180 + 2 * 45 = 270 degrees.
        /// </summary>
        [SerializeField] private float rotationOffset = 180f; // Adjust if character faces wrong way

        [Header("Animation")]
        [SerializeField] private string idleAnimation = "Wait_Shifting";
        [SerializeField] private string walkAnimation = "Walk_Loop";
        /// <summary>
        /// Pitch that ApplyRotation combines with the yaw. SetFacingDirection writes a plain yaw
        /// and leaves it out.
        /// </summary>
        [SerializeField] private float tiltAngle = 0f;
        
        /// <summary>
        /// Last alpha passed to SetAlpha. It is stored even when there are no renderers, so
        /// SetupMaterials can apply it again after it replaces materials.
        /// </summary>
        private float shownAlpha = 1f;
        private GameObject modelInstance;
        private Animator animator;
        private PlayerController playerController;
        private CharacterCustomization customization;
        /// <summary>
        /// Rebuilt on every GetBounds call, because animation moves the renderers between calls.
        /// </summary>
        private Bounds cachedBounds;
        /// <summary>
        /// Filled once per spawn, after FilterMeshes runs. It is collected without inactive
        /// objects, and it includes disabled renderers, which the bounds, hit and alpha code skip
        /// by checking enabled.
        /// </summary>
        private Renderer[] allRenderers;
        private CharacterCustomization externalCustomization;
        private bool useExternalCustomization = false;
        /// <summary>
        /// Facing index 0..7, with 45 degrees per step. UpdateDirectionFromDelta,
        /// SetFacingDirection and SetDirection write it, and ApplyRotation turns it into a yaw.
        /// </summary>
        private int currentDirection = 0;
        /// <summary>
        /// Movement state from the previous frame. Update swaps between walk and idle only when
        /// this differs from the current state, so setting it to false makes a moving character
        /// restart its walk on the next frame.
        /// </summary>
        private bool wasMoving = false;

        /// <summary>
        /// Movement source for characters without a PlayerController. Update and UpdateAction read
        /// these two fields only when playerController is null.
        /// </summary>
        public void SetRemoteMovement(bool moving, Vector3 target)
        {
            externalMoving = moving;
            externalMoveTarget = target;
        }

        /// <summary>
        /// Start is the only reader of these fields, so this has an effect only when called before
        /// Start. Later changes go through ApplyCustomizationLive.
        /// </summary>
        public void SetCustomization(CharacterCustomization custom)
        {
            externalCustomization = custom;
            useExternalCustomization = true;
        }
        /// <summary>
        /// True from PlaySitAnimation or SitOnFloor until StandUp. While it is set, Update runs
        /// only the seated clip handling and never turns the character.
        /// </summary>
        private bool isSitting = false;
        /// <summary>
        /// Chooses the sit, drink, eat and idle clips. StandUp resets it to None.
        /// </summary>
        private SitType currentSitType = SitType.None;


        // Playables API
        private PlayableGraph playableGraph;
        /// <summary>
        /// The one clip playable connected to output 0. Each play path destroys it before creating
        /// the next one, so the graph holds a single clip at a time.
        /// </summary>
        private AnimationClipPlayable currentClipPlayable;
        /// <summary>
        /// These clips are filled by LoadAnimationClips from exact clip names. Any of them stays
        /// null when the asset lacks that clip, and callers then fall back to another clip or
        /// return false.
        /// </summary>
        private AnimationClip idleClip;
        private AnimationClip walkClip;
        private AnimationClip sofaSitClip;
        private AnimationClip chairSitClip;
        private AnimationClip floorSitClip;
        private AnimationClip floorGetupClip;
        private AnimationClip chairIdleClip1;
        private AnimationClip chairIdleClip2;
        private AnimationClip sofaCupPickupClip;
        private AnimationClip sofaCupDrinkClip;
        private AnimationClip chairCupPickupClip;
        private AnimationClip chairCupDrinkClip;
        private AnimationClip floorCupPickupClip;
        private AnimationClip floorCupDrinkClip;
        private AnimationClip sofaFoodPickupClip;
        private AnimationClip sofaFoodEatClip;
        private AnimationClip chairFoodPickupClip;
        private AnimationClip chairFoodEatClip;
        private AnimationClip trayPickupClip;
        private AnimationClip trayWalkClip;
        private AnimationClip trayServeClip;

        /// <summary>
        /// Set by StandUp for a floor sit. Update plays nothing else until Time.time passes
        /// getupEndTime, which is the get-up clip's length after the call.
        /// </summary>
        private bool isGettingUp = false;
        private float getupEndTime = 0f;

        // Face
        private Material eyesMaterial;

        /// <summary>
        /// Each value maps to one fixed UV offset in SetExpression, which shifts the painted eye
        /// texture.
        /// </summary>
        public enum EyeExpression { Normal, Happy, Laugh, Blink, Sad }
        private EyeExpression currentExpression = EyeExpression.Normal;
        /// <summary>
        /// Time at which Update puts a non-Normal expression back to Normal. Blinks shorten it to
        /// 0.13 s.
        /// </summary>
        private float expressionResetTime = 0f;
        private const float EXPRESSION_DURATION = 3f;

        private bool externalMoving;
        private Vector3 externalMoveTarget;
        /// <summary>
        /// Rotation of the seat being used, or -1 for a floor sit. RefreshCustomization uses the
        /// sign to choose between PlaySitAnimation and SitOnFloor.
        /// </summary>
        private int sitFurnitureRotation = 0;
        /// <summary>
        /// Starts at 0, which makes the first Update schedule the first blink 1.5 to 5 seconds
        /// ahead.
        /// </summary>
        private float nextBlinkTime;
        /// <summary>
        /// Held item that takes priority over the saved customization in FilterMeshes. Actions set
        /// and restore it through SetHeldItemTransient.
        /// </summary>
        private string transientHeldItem;
        /// <summary>
        /// Pickup-then-loop coroutine started by the drink and eat methods. StopSeatedLoop stops it
        /// so a late loop does not replace the newer clip.
        /// </summary>
        private Coroutine seatedLoopRoutine;
        /// <summary>
        /// While true and seated, Update plays the clip once, holds its last frame for a random
        /// pause, then restarts it from 0.
        /// </summary>
        private bool isLoopingClip;
        private float loopPauseTimer;
        private bool isLoopPaused;
        private AnimationClip loopingClipRef;
        /// <summary>
        /// Static, so every character shares one name-to-clip table. FindClip builds it on first
        /// use.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, AnimationClip> clipLibrary;
        /// <summary>
        /// Set by SetLocomotion; when not null, PlayAnimation uses these instead of the walk and
        /// idle clips.
        /// </summary>
        private AnimationClip walkClipOverride;
        private AnimationClip idleClipOverride;
        /// <summary>
        /// State of the running choreographed action: its end time, whether it loops, the held item
        /// it shows and the one it replaced, the completion callback, and an optional follow-up
        /// clip with its own loop settings.
        /// </summary>
        private bool actionActive;
        private bool actionLoop;
        private float actionEndTime;
        private string actionHeldBefore;
        private bool actionOwnsHeld;
        private System.Action actionDone;
        private string actionThen;
        private string actionHeld;
        private bool actionThenLoop;
        private float actionThenSeconds;
        
        // -- Grafted face -----------------------------------------------------
        // The body has no mouth or iris meshes; those live in the extras
        // prefab.  They are moved onto the instantiated model at runtime and
        // their bones remapped onto the body's own skeleton, so one skeleton
        // and one animator drive everything.

        /// <summary>How far the mouth is lowered when a beard is worn (metres).</summary>
        private const float BeardMouthDrop = 0.075f;

        /// <summary>
        /// Handles to the face meshes moved onto the model by Graft. ApplyFaceStyle,
        /// ApplyBeardMouth and UpdateFace change their textures, meshes and visibility.
        /// </summary>
        public class FaceParts
        {
            public SkinnedMeshRenderer mouth;
            public Material mouthMaterial;
            public Mesh mouthMesh;      // the bind-shaped mouth outline
            public Mesh mouthMeshLow;   // the same, nudged down for beards
            /// <summary>
            /// eyes and eyeMaterials are filled together in Graft, so index i of one belongs to
            /// index i of the other.
            /// </summary>
            public readonly System.Collections.Generic.List<SkinnedMeshRenderer> eyes = new System.Collections.Generic.List<SkinnedMeshRenderer>();
            public readonly System.Collections.Generic.List<Material> eyeMaterials = new System.Collections.Generic.List<Material>();
        }
        /// <summary>
        /// Null when Graft could not run. The mouth and custom eye features then do nothing.
        /// </summary>
        private FaceParts face;

        /// <summary>The mouth is one shared mesh, so a beard gets a lowered
        /// copy and the mouth shows the one that fits.</summary>
        private static void ApplyBeardMouth(FaceParts parts, CharacterCustomization c)
        {
            // Returns without changes when there is no mouth or mesh. On the first call it keeps
            // the original mesh so a later beard-free look can put it back.
            if (parts == null || parts.mouth == null) return;
            if (parts.mouthMesh == null) parts.mouthMesh = parts.mouth.sharedMesh;
            if (parts.mouthMesh == null) return;

            string beard = c != null ? c.beardStyle : null;
            // A null, empty, "none" or "None" beard style counts as no beard.
            bool hasBeard = !string.IsNullOrEmpty(beard) && beard != "none" && beard != "None";
            // The lowered copy is built once per FaceParts and reused by every later beard change.
            if (hasBeard && parts.mouthMeshLow == null)
            {
                // Copies the mesh and subtracts BeardMouthDrop from each vertex's local z. A
                // vertex at z = 1.600 ends up at 1.525.
                var low = Instantiate(parts.mouthMesh);
                var verts = low.vertices;
                for (int i = 0; i < verts.Length; i++) verts[i].z -= BeardMouthDrop;
                low.vertices = verts;
                // Bounds are recomputed so they cover the moved vertices.
                low.RecalculateBounds();
                parts.mouthMeshLow = low;
            }
            // Shows one of the two meshes; neither is destroyed, so switching back and forth costs
            // nothing.
            parts.mouth.sharedMesh = hasBeard ? parts.mouthMeshLow : parts.mouthMesh;
        }
        /// <summary>
        /// Whether the custom irises currently show the closed-lid texture. UpdateFace swaps
        /// textures only when the wanted state differs from this.
        /// </summary>
        private bool eyesShownClosed;
        /// <summary>
        /// Null when no face was grafted, which makes Talk and UpdateFace return at once.
        /// </summary>
        private Material mouthMaterial => face?.mouthMaterial;
        /// <summary>
        /// Time until which UpdateFace cycles through talking lip shapes. Talk sets it.
        /// </summary>
        private float talkUntil;
        /// <summary>
        /// Next time a new talking shape is picked. Between picks the shown shape is held.
        /// </summary>
        private float nextMouthSwap;
        /// <summary>
        /// Time until which the mood mouth from SetMouthMood is shown, when nothing else has
        /// priority.
        /// </summary>
        private float moodUntil;
        private string moodMouth;

        /// <summary>Mouth texture for the chosen look.  "None" takes the
        /// mouth off the face entirely.</summary>
        public static string MouthTexture(string style)
        {
            switch (style)
            {
                case "Cute":   return "Lips_s17_Cute";
                case "Cheeky": return "Lips_s16_Cheeky";
                case "Grin":   return "Lips_s01_sh-ch";
                case "Sad":    return "Lips_s13_Sad";
                case "None":   return null;
            }
            // Null, "Default" and any other unlisted style fall through to the default lips. Only
            // "None" returns null, which callers read as hiding the mouth.
            return "Lips_s00_Default";
        }

        public static string EyeTexture(string style)
        {
            switch (style)
            {
                case "Kawaii":  return "Eye_Kawaii";
                case "Starry":  return "Eye_Starry1";
                case "Hearts":  return "Eye_Hearts1";
                case "Flat":    return "Eye_Flat";
                case "Angry":   return "Eye_Angry";
                case "Sad":     return "Eye_SadCry";
            }
            // "Classic", null and unknown styles return null, meaning the body's own painted
            // irises stay in use.
            return null;
        }

        /// <summary>
        /// Static cache keyed by texture name. A failed load is stored as null too, so a missing
        /// texture is not searched for again.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> faceTextures
            = new System.Collections.Generic.Dictionary<string, Texture2D>();

        public static Texture2D FaceTexture(string name)
        {
            // Null or empty names return null without touching the cache, which lets callers pass
            // MouthTexture or EyeTexture results straight in.
            if (string.IsNullOrEmpty(name)) return null;
            Texture2D t;
            if (!faceTextures.TryGetValue(name, out t))
            {
                t = Resources.Load<Texture2D>("Characters/MintyKit/Textures/Face/" + name);
                faceTextures[name] = t;
            }
            return t;
        }

        /// <summary>
        /// Sets the shader properties for alpha blending with depth writes off, and places the
        /// material at the given render queue.
        /// </summary>
        private static void MakeTransparent(Material mat, int queue)
        {
            mat.SetFloat("_Surface", 1f);
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            SetAlphaChannelBlend(mat);
            mat.SetInt("_ZWrite", 0);
            // Graft passes 3001, one above the 3000 used by SetupTransparentMaterial, so the
            // grafted mouth and irises draw after the body's transparent eye layer.
            mat.renderQueue = queue;
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        }

        /// <summary>
        /// Blend the alpha channel One / OneMinusSrcAlpha so a transparent
        /// overlay keeps the coverage already written beneath it.
        /// </summary>
        public static void SetAlphaChannelBlend(Material mat)
        {
            // Colour keeps SrcAlpha/OneMinusSrcAlpha; only the alpha channel uses
            // One/OneMinusSrcAlpha.
            mat.SetInt("_SrcBlendAlpha", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_DstBlendAlpha", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        }

        /// <summary>
        /// Attach the extras' head parts to a model, rigged to its own
        /// bone structure.  Safe to call when the extras are missing — the
        /// model just keeps its blank face.
        /// </summary>
        public static FaceParts Graft(GameObject model)
        {
            // Returns null, leaving the model's face unchanged, when the extras prefab, the model
            // or either "Root" bone is missing.
            var extras = Resources.Load<GameObject>("Characters/MintyKit/MintyExtras");
            if (extras == null || model == null) return null;

            var modelRoot = model.transform.Find("Root");
            if (modelRoot == null) return null;

            // Instantiate the extras under the model; the holder is discarded
            // once its meshes have been moved over.
            var holder = Object.Instantiate(extras, model.transform);
            // The local transform is reset so the extras' bind pose lines up with the model's own
            // origin.
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;

            var extraRoot = holder.transform.Find("Armature/Root");
            // The holder is destroyed before returning so no half-grafted copy stays behind.
            if (extraRoot == null) { Object.Destroy(holder); return null; }

            // Body bones by name, for remapping.
            var map = new System.Collections.Generic.Dictionary<string, Transform>();
            // Inactive bones are included. If two bones share a name, the last one found is the
            // one kept.
            foreach (var t in modelRoot.GetComponentsInChildren<Transform>(true))
                map[t.name] = t;

            // Bones the body lacks get a counterpart under their parent's
            // counterpart, keeping their local transform.
            foreach (var t in extraRoot.GetComponentsInChildren<Transform>(true))
            {
                // The root itself and bones the body already has are skipped; meshes bound to
                // those bones are remapped onto the body's copy.
                if (t == extraRoot || map.ContainsKey(t.name)) continue;
                Transform parentInModel;
                // Direct children of the extras' root hang under the body's "Root". Transforms
                // come parent first, so a new bone's parent is normally mapped already; if it is
                // not, the bone is skipped and meshes using it fall back to modelRoot below.
                string parentKey = t.parent == extraRoot ? "Root" : t.parent.name;
                if (!map.TryGetValue(parentKey, out parentInModel)) continue;
                var counterpart = new GameObject(t.name).transform;
                counterpart.SetParent(parentInModel, false);
                counterpart.localPosition = t.localPosition;
                counterpart.localRotation = t.localRotation;
                counterpart.localScale = t.localScale;
                map[t.name] = counterpart;
            }

            // Material of the first "held_" renderer, reused for the hidden extra parts that are
            // neither mouth nor eye.
            Material bodyMat = null;
            foreach (var smr in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.name.StartsWith("held_") && smr.sharedMaterial != null)
                { bodyMat = smr.sharedMaterial; break; }
            }

            var parts = new FaceParts();
            foreach (var smr in holder.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Each bone slot is swapped for the body bone of the same name; null or unknown
                // bones become modelRoot. Example: an extras bone "Head" binds to the body's
                // "Head".
                var bones = smr.bones;
                for (int i = 0; i < bones.Length; i++)
                {
                    Transform mapped;
                    bones[i] = bones[i] != null && map.TryGetValue(bones[i].name, out mapped)
                        ? mapped : modelRoot;
                }
                // The bones array is a copy, so the edited array has to be assigned back.
                smr.bones = bones;
                smr.rootBone = modelRoot;
                // Moved under the model with worldPositionStays false, so the local transform
                // stays as it was under the holder. This also keeps the renderer alive when the
                // holder is destroyed.
                smr.transform.SetParent(model.transform, false);
                // Skinned bounds are recomputed every frame, so a mesh remapped onto a different
                // root is not culled by stale bounds.
                smr.updateWhenOffscreen = true;

                // smr.material makes a per-renderer copy, so retexturing the mouth leaves the
                // shared asset alone. It starts with the default lips, the same name shownMouth
                // starts with.
                if (smr.name == "Body_Mouth")
                {
                    var mat = smr.material;
                    var lip = FaceTexture("Lips_s00_Default");
                    if (lip != null) mat.mainTexture = lip;
                    MakeTransparent(mat, 3001);
                    parts.mouth = smr;
                    parts.mouthMaterial = mat;
                }
                else if (smr.name.StartsWith("Body_Eye_"))
                {
                    // Eyes start hidden; ApplyFaceStyle turns them on only for an eye style that
                    // has a texture.
                    var mat = smr.material;
                    MakeTransparent(mat, 3001);
                    parts.eyes.Add(smr);
                    parts.eyeMaterials.Add(mat);
                    smr.enabled = false;
                }
                else
                {
                    // Other parts share the material found above and stay hidden.
                    if (bodyMat != null) smr.sharedMaterial = bodyMat;
                    smr.enabled = false;
                }
            }

            // Destroy runs at the end of the frame. Every skinned mesh was reparented above, so
            // only the empty holder and its bones go.
            Object.Destroy(holder);

            return parts;
        }

        private void GraftExtras()
        {
            // Replaces the face handles, for example on respawn in RefreshCustomization.
            face = Graft(modelInstance);
        }

        /// <summary>
        /// Apply the customized face to already-grafted parts: mouth shape, iris
        /// shape (or the body's painted irises back).
        /// </summary>
        public static void ApplyFaceStyle(FaceParts parts, CharacterCustomization c, Material oldEyes)
        {
            // Runs first because it checks parts for null itself. Beard state decides which mouth
            // mesh is shown before any texture is set.
            ApplyBeardMouth(parts, c);
            if (parts == null) return;

            // Null customization or mouth style gives the default lips; "None" gives null and
            // hides the mouth, leaving its last texture in place.
            string lips = MouthTexture(c != null ? c.mouthStyle : null);
            if (parts.mouth != null)
            {
                parts.mouth.enabled = lips != null;
                // FaceTexture(null) returns null, so a hidden mouth keeps its texture and a
                // missing texture file leaves the current one.
                var tex = FaceTexture(lips);
                if (tex != null) parts.mouthMaterial.mainTexture = tex;
            }

            string eye = EyeTexture(c != null ? c.eyeStyle : null);
            Texture2D eyeTex = FaceTexture(eye);
            // Custom irises show only when a texture was found and at least one eye mesh was
            // grafted; otherwise every grafted eye is hidden.
            bool grafted = eyeTex != null && parts.eyes.Count > 0;

            for (int i = 0; i < parts.eyes.Count; i++)
            {
                parts.eyes[i].enabled = grafted;
                if (grafted) parts.eyeMaterials[i].mainTexture = eyeTex;
            }

            // Confirm which is shown: the body's own painted irises, or ours.
            if (oldEyes != null)
            {
                var col = oldEyes.color;
                col.a = grafted ? 0f : 1f;
                oldEyes.color = col;
            }
        }

        /// <summary>
        /// Runs once. SetCustomization has to come before Start for an external customization to be
        /// used.
        /// </summary>
        private void Start()
        {
            // Use parent's components directly
            playerController = GetComponent<PlayerController>();

            // Use external customization if set, otherwise load locally
            if (useExternalCustomization && externalCustomization != null)
            {
                customization = externalCustomization;
            }
            else
            {
                // Loaded from the save under this key when no external customization was supplied.
                customization = CharacterCustomization.Load("player_character");
            }

            // SpawnModel has to come first: SetupMaterials needs modelInstance and the grafted
            // face, and returns early without them.
            SpawnModel();
            SetupMaterials();
        }

        private void Update()
        {
            // Without a model, nothing below runs, and no playable graph or face exists either.
            if (modelInstance == null) return;

            // Reset expression after duration (Happy/Laugh/Sad revert to Normal)
            if (currentExpression != EyeExpression.Normal && Time.time >= expressionResetTime)
            {
                SetExpression(EyeExpression.Normal);
            }

            // Blink randomly every 1.5-5 seconds
            if (nextBlinkTime <= 0) nextBlinkTime = Time.time + Random.Range(1.5f, 5f);
            // Blinks start only from Normal. The 0.13 s reset written here replaces the 3 s that
            // SetExpression just set, so the lids close for about eight frames at 60 fps.
            if (currentExpression == EyeExpression.Normal && Time.time >= nextBlinkTime)
            {
                SetExpression(EyeExpression.Blink);
                expressionResetTime = Time.time + 0.13f;
                nextBlinkTime = Time.time + Random.Range(3f, 6f);
            }

            // F5 toggles the Eye UV debug overlay
            if (playerController != null && Input.GetKeyDown(KeyCode.F5))
            {
                showEyeDebugUI = !showEyeDebugUI;
                Debug.Log("[Eyes] Debug UI: " + (showEyeDebugUI ? "ON" : "OFF"));
            }

            // Sitting animation test keys
            // F6 = Play drink for current sit type
            // F7 = Play eat for current sit type
            // F8 = Random seated idle
            // F9 = Sit on current furniture (restart)
            if (playerController != null && isSitting)
            {
                if (Input.GetKeyDown(KeyCode.F6)) PlayDrinkAnimation();
                if (Input.GetKeyDown(KeyCode.F7)) PlayEatAnimation();
                if (Input.GetKeyDown(KeyCode.F8)) PlaySeatedIdle();
                if (Input.GetKeyDown(KeyCode.F9)) PlaySitAnimation(currentSitType, 0);
            }

            // Wakeup animation — hold until done
            if (isGettingUp)
            {
                if (Time.time >= getupEndTime)
                {
                    isGettingUp = false;
                    PlayAnimation(idleAnimation);
                }
                return; // Block all other animation control
            }

            // Update face
            UpdateFace();

            // Choreographed actions take the wheel: the clip plays through and
            // the character holds until it's done.  Movement cancels them.
            if (UpdateAction()) return;

            // Sitting - handle animation completion
            if (isSitting)
            {
                if (currentClipPlayable.IsValid())
                {
                    // Example: a 2 s drink loop plays to 2.0 s, holds at 1.99 s for a random 1.5
                    // to 4 s, then restarts at 0.
                    if (isLoopingClip)
                    {
                        // Drinking: loop at current position (don't reset to phase 1)
                        if (isLoopPaused)
                        {
                            // Hold from loop end for 1-4 sec then restart
                            loopPauseTimer -= Time.deltaTime;
                            if (loopPauseTimer <= 0f)
                            {
                                isLoopPaused = false;
                                // After the pause the clip starts over from its first frame.
                                currentClipPlayable.SetTime(0);
                            }
                            else
                            {
                                // The graph keeps advancing time, so the hold pushes the time back
                                // to 0.01 s before the end on every frame.
                                var holdClip = currentClipPlayable.GetAnimationClip();
                                if (holdClip != null)
                                    currentClipPlayable.SetTime(holdClip.length - 0.01f);
                            }
                        }
                        else
                        {
                            var clip = currentClipPlayable.GetAnimationClip();
                            if (clip != null && currentClipPlayable.GetTime() >= clip.length)
                            {
                                // One cycle done — pause at end
                                isLoopPaused = true;
                                loopPauseTimer = Random.Range(1.5f, 4f);
                                // Stops just short of the end so the sampled pose is the last
                                // frame.
                                currentClipPlayable.SetTime(clip.length - 0.01f);
                            }
                        }
                    }
                    else
                    {
                        // Sit idle: just don't loop (play-once)
                        var clip = currentClipPlayable.GetAnimationClip();
                        // One-shot seated clips such as the sit-down or a chair idle freeze on
                        // their last frame, so the character stays seated.
                        if (clip != null && currentClipPlayable.GetTime() >= clip.length)
                        {
                            currentClipPlayable.SetTime(clip.length - 0.01f);
                        }
                    }
                }
                // Seated characters keep the facing set by SetFacingDirection.
                return; // Don't update direction when sitting
            }

            // Check movement state and direction
            bool moving = playerController != null ? playerController.IsMoving : externalMoving;

            // Update direction when moving
            if (moving)
            {
                // Facing follows the vector from this object to the movement target. Below 0.0001
                // squared length, about 1 cm, the current facing is kept to avoid jitter on
                // arrival.
                Vector3 delta = (playerController != null ? playerController.TargetPosition : externalMoveTarget) - transform.position;
                if (delta.sqrMagnitude > 0.0001f)
                {
                    UpdateDirectionFromDelta(delta);
                    ApplyRotation();
                }
            }

            // Switch animation when movement state changes
            if (moving != wasMoving)
            {
                PlayAnimation(moving ? walkAnimation : idleAnimation);
                wasMoving = moving;
            }

            // Loop animation
            if (currentClipPlayable.IsValid())
            {
                if (isLoopingClip)
                {
                    var clip = currentClipPlayable.GetAnimationClip();
                    if (clip != null && currentClipPlayable.GetTime() >= clip.length)
                    {
                        currentClipPlayable.SetTime(0);
                    }
                }
                else if (!isSitting)
                {
                    var clip = currentClipPlayable.GetAnimationClip();
                    if (clip != null && currentClipPlayable.GetTime() >= clip.length)
                    {
                        currentClipPlayable.SetTime(0);
                    }
                }
            }
        }

        /// <summary>
        /// BarStool shares the sofa clip, and no sit type gives the idle clip. FinishAction uses
        /// this to get back into a seated pose.
        /// </summary>
        private AnimationClip GetCurrentSitClip()
        {
            switch (currentSitType)
            {
                case SitType.Sofa:
                case SitType.BarStool:
                    return sofaSitClip;
                case SitType.Chair:
                    return chairSitClip;
                case SitType.Floor:
                    return floorSitClip;
                default:
                    return idleClip;
            }
        }

        private void UpdateDirectionFromDelta(Vector3 delta)
        {
            // The angle is measured from +x toward +z, and y is ignored. Example: delta (1, 0, 1)
            // gives 45 degrees and index 5; delta (0, 0, -1) gives -90 degrees and index 0.
            float angle = Mathf.Atan2(delta.z, delta.x) * Mathf.Rad2Deg;

            // Each sector is 45 degrees wide and centred on a multiple of 45, and the lower edge
            // belongs to the sector. Exactly 22.5 degrees gives 5; the remaining -67.5 to -22.5
            // range gives 7.
            if (angle >= -22.5f && angle < 22.5f)
                currentDirection = 6; // E
            else if (angle >= 22.5f && angle < 67.5f)
                currentDirection = 5; // SE
            else if (angle >= 67.5f && angle < 112.5f)
                currentDirection = 4; // S
            else if (angle >= 112.5f && angle < 157.5f)
                currentDirection = 3; // SW
            else if (angle >= 157.5f || angle < -157.5f)
                currentDirection = 2; // W
            else if (angle >= -157.5f && angle < -112.5f)
                currentDirection = 1; // NW
            else if (angle >= -112.5f && angle < -67.5f)
                currentDirection = 0; // N
            else
                currentDirection = 7; // NE
        }

        /// <summary>Yaw of the freestanding model, 8 facings in 45° steps.</summary>
        private void ApplyRotation()
        {
            // Example: offset 180 and index 5 give 180 + 225 = 405 degrees, the same yaw as 45.
            // The pitch is multiplied on the left, so it turns about the world x-axis after the
            // yaw, and the result is written as a world rotation.
            float totalRotation = rotationOffset + (currentDirection * 45f);
            Quaternion rot = Quaternion.Euler(tiltAngle, 0, 0) * Quaternion.Euler(0, totalRotation, 0);
            modelInstance.transform.rotation = rot;
        }

        private void SpawnModel()
        {
            // If the prefab is missing, modelInstance stays null. Update then returns early, and
            // the play methods find no graph.
            GameObject modelPrefab = Resources.Load<GameObject>(modelPath);

            if (modelPrefab == null)
                return;

            modelInstance = Instantiate(modelPrefab, transform);
            modelInstance.transform.localPosition = Vector3.zero;
            modelInstance.transform.localScale = Vector3.one * modelScale;

            // Apply initial rotation with offset, before the face is grafted.
            ApplyRotation();

            // The face is grafted before the Animator is looked up and clips are loaded.
            GraftExtras();

            animator = modelInstance.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                // Without root motion the model stays at local position zero, and this object's
                // transform alone decides where it is.
                animator.applyRootMotion = false;
                // AlwaysAnimate keeps poses updating when the model is off screen, so it does not
                // pop back into place when it comes into view.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            // Load animation clips from the same FBX file
            LoadAnimationClips();

            // Setup Playables API
            SetupPlayableGraph();

            // Filter meshes based on customization
            FilterMeshes();

            // Cache all renderers
            allRenderers = modelInstance.GetComponentsInChildren<Renderer>();
            // Bounds are cached right away so GetBounds has a value even before the first call.
            UpdateBounds();
        }

        /// <summary>
        /// With no renderers, the bounds are a 0.5 m cube at this object's position. Otherwise they
        /// start as a zero-size box at the pivot, so the pivot is always inside, and grow by each
        /// enabled renderer's world bounds.
        /// </summary>
        private void UpdateBounds()
        {
            if (allRenderers == null || allRenderers.Length == 0)
            {
                cachedBounds = new Bounds(transform.position, Vector3.one * 0.5f);
                return;
            }

            // Start bounds at actual model position and grow from there
            cachedBounds = new Bounds(transform.position, Vector3.zero);
            foreach (var rend in allRenderers)
            {
                if (rend.enabled) cachedBounds.Encapsulate(rend.bounds);
            }
        }

        public Bounds GetBounds()
        {
            // Bounds are recomputed on every call, because a cached box would lag behind animation
            // and mesh filtering.
            UpdateBounds();
            return cachedBounds;
        }

        /// <summary>
        /// Hit test against the bounds of the visible renderers; returns the
        /// nearest hit distance along the ray.
        /// </summary>
        public bool TryGetHitDistance(Ray ray, out float distance)
        {
            // Starts at float.MaxValue so the first hit always counts, then keeps the nearest
            // renderer hit.
            distance = float.MaxValue;
            if (allRenderers == null) return false;
            bool hit = false;
            foreach (var renderer in allRenderers)
            {
                if (renderer == null || !renderer.enabled) continue;
                // Tests each renderer's axis-aligned world box, not its mesh, so clicks in the
                // empty corners of a box still count.
                if (renderer.bounds.IntersectRay(ray, out float d) && d < distance)
                {
                    distance = d;
                    hit = true;
                }
            }
            return hit;
        }

        /// <summary>
        /// Each enabled renderer's materials are instanced and given this alpha. Renderers that are
        /// disabled now keep their old alpha when FilterMeshes shows them later.
        /// </summary>
        public void SetAlpha(float alpha)
        {
            shownAlpha = alpha;
            if (allRenderers == null) return;
            foreach (var rend in allRenderers)
            {
                if (rend.enabled)
                    foreach (var mat in rend.materials)
                    {
                        var col = mat.color;
                        // The painted irises stay hidden while custom eyes are shown.
                        col.a = (mat == eyesMaterial && CustomEyes) ? 0f : alpha;
                        mat.color = col;
                    }
            }
        }

        private void LoadAnimationClips()
        {
            // Load all animation clips from the model path
            var allClips = Resources.LoadAll<AnimationClip>(modelPath);

            foreach (var clip in allClips)
            {
                string name = clip.name;
                // Matching runs in both directions, so "Walk_Loop" finds "Walk_Loop" and also a
                // longer name that contains it.
                if (name.Contains(idleAnimation) || idleAnimation.Contains(name))
                {
                    idleClip = clip;
                }
                if (name.Contains(walkAnimation) || walkAnimation.Contains(name))
                {
                    walkClip = clip;
                }
                // Sit animations (skip RootMotion variants that shadow same-name clips)
                if (!name.Contains("RootMotion"))
                {
                    if (name == "Sofa_Sit") sofaSitClip = clip;
                    if (name == "TallChair_Sit") chairSitClip = clip;
                    if (name == "Floor_Sit") floorSitClip = clip;
                    if (name == "Floor_GetUp") floorGetupClip = clip;
                    if (name == "TallChair_Wait_Idle1") chairIdleClip1 = clip;
                    if (name == "TallChair_Wait_Idle2") chairIdleClip2 = clip;
                    if (name == "Sofa_Cup_Pickup") sofaCupPickupClip = clip;
                    if (name == "Sofa_Cup_Drink_Loop") sofaCupDrinkClip = clip;
                    if (name == "TallChair_Cup_Pickup") chairCupPickupClip = clip;
                    if (name == "TallChair_Cup_Drink_Loop") chairCupDrinkClip = clip;
                    if (name == "Floor_Cup_Pickup") floorCupPickupClip = clip;
                    if (name == "Floor_Cup_Drink_Loop") floorCupDrinkClip = clip;
                    if (name == "Sofa_Food_Pickup") sofaFoodPickupClip = clip;
                    if (name == "Sofa_Food_Eat_Loop") sofaFoodEatClip = clip;
                    if (name == "TallChair_Food_Pickup") chairFoodPickupClip = clip;
                    if (name == "TallChair_Food_Eat_Loop") chairFoodEatClip = clip;
                    if (name == "Tray_Pickup") trayPickupClip = clip;
                    if (name == "Tray_Walk") trayWalkClip = clip;
                    // The serve clip takes whichever of the two serve variants comes last in load
                    // order.
                    if (name == "Tray_Serve_Short" || name == "Tray_Serve_Tall") trayServeClip = clip;
                }
            }
        }

        private void SetupPlayableGraph()
        {
            // Without an Animator or idle clip, no graph is built. The play methods check IsValid
            // and do nothing, and ModelReady stays false.
            if (animator == null || idleClip == null) return;

            // Create the playable graph
            playableGraph = PlayableGraph.Create("Character3DDirect");
            // GameTime makes the graph advance with scaled game time. ExportPose switches to
            // Manual until ResumeRealtime.
            playableGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            // Create output
            var output = AnimationPlayableOutput.Create(playableGraph, "Animation", animator);

            // Create initial clip
            currentClipPlayable = AnimationClipPlayable.Create(playableGraph, idleClip);
            // Every play method later fetches output 0 and replaces its source, so this graph has
            // exactly one output.
            output.SetSourcePlayable(currentClipPlayable);

            // Start playing
            playableGraph.Play();
        }

        /// <summary>
        /// Returns early when the graph was never built, for example when clips were missing.
        /// </summary>
        private void PlayAnimation(string animName)
        {
            if (!playableGraph.IsValid()) return;

            // A walk request uses the SetLocomotion walk override when one is set; every other
            // name uses the idle override or the idle clip. Requesting the clip that is already
            // playing still restarts it from 0.
            AnimationClip clip = animName == walkAnimation
                ? (walkClipOverride != null ? walkClipOverride : walkClip)
                : (idleClipOverride != null ? idleClipOverride : idleClip);
            if (clip == null) return;

            var output = (AnimationPlayableOutput)playableGraph.GetOutput(0);

            // Destroy old clip
            if (currentClipPlayable.IsValid())
            {
                currentClipPlayable.Destroy();
            }

            // Create new clip
            currentClipPlayable = AnimationClipPlayable.Create(playableGraph, clip);
            output.SetSourcePlayable(currentClipPlayable);
        }

        /// <summary>
        /// Stops any pending pickup coroutine and resets loop flags, turns to the seat, then plays
        /// the sit-down once. Update holds it on its last frame.
        /// </summary>
        public void PlaySitAnimation(SitType sitType, int furnitureRotation = 0)
        {
            if (!playableGraph.IsValid()) return;
            isSitting = true;
            currentSitType = sitType;
            StopSeatedLoop();

            // Face the furniture's rotation (0=SE, 1=NE, 2=NW, 3=SW, 90° steps)
            SetFacingDirection(furnitureRotation);

            AnimationClip clip = null;
            switch (sitType)
            {
                case SitType.Sofa:
                    clip = sofaSitClip;
                    break;
                case SitType.Chair:
                    clip = chairSitClip;
                    break;
                case SitType.BarStool:
                    clip = sofaSitClip;
                    break;
                case SitType.Floor:
                    clip = floorSitClip;
                    break;
            }

            // Sit types without a clip, and None, use the idle clip so something still plays.
            if (clip == null) clip = idleClip;

            var output = (AnimationPlayableOutput)playableGraph.GetOutput(0);
            if (currentClipPlayable.IsValid()) currentClipPlayable.Destroy();
            currentClipPlayable = AnimationClipPlayable.Create(playableGraph, clip);
            output.SetSourcePlayable(currentClipPlayable);
        }

        /// <summary>
        /// Set character's facing based on furniture rotation.
        /// 0=SE(south-east), 1=NE, 2=NW, 3=SW. Snapped to 90° furniture grid.
        /// </summary>
        public void SetFacingDirection(int furnitureRotation)
        {
            // Without a model, nothing changes; currentDirection and sitFurnitureRotation keep
            // their old values.
            if (modelInstance == null) return;

            // Map furniture rotation to character snap direction
            // 0=SE→SW(AnimationDir 2), 1=NE→NW(0), 2=NW→NE(6), 3=SW→SE(4)
            float totalRotation = rotationOffset + (furnitureRotation * 90f) + 180f;
            modelInstance.transform.localRotation = Quaternion.Euler(0, totalRotation, 0);

            // Snap: furnitureRotation → character direction
            currentDirection = (((furnitureRotation * 2 + 4) % 8) + 8) % 8;
            sitFurnitureRotation = furnitureRotation;
        }

        public void StandUp()
        {
            // Does nothing when standing. Any pending pickup loop is stopped first so it cannot
            // start a seated loop after the character has stood up.
            if (!isSitting) return;
            StopSeatedLoop();
            // Clearing the callback first means an action cut short by standing up does not report
            // completion. FinishAction(false) leaves the clip alone, because the code below
            // chooses it.
            actionDone = null;
            if (actionActive) FinishAction(false); // no idle here — one call, at the end

            // Floor sit needs a get-up before idle
            if (currentSitType == SitType.Floor && floorGetupClip != null)
            {
                isSitting = false;
                isGettingUp = true;
                getupEndTime = Time.time + floorGetupClip.length;

                if (playableGraph.IsValid())
                {
                    var output = (AnimationPlayableOutput)playableGraph.GetOutput(0);
                    if (currentClipPlayable.IsValid()) currentClipPlayable.Destroy();
                    currentClipPlayable = AnimationClipPlayable.Create(playableGraph, floorGetupClip);
                    output.SetSourcePlayable(currentClipPlayable);
                }
            }
            else
            {
                isSitting = false;
                PlayAnimation(idleAnimation);
            }

            // Seat state is cleared, and wasMoving is set false so the next Update chooses walk or
            // idle from real movement.
            currentSitType = SitType.None;
            wasMoving = false;
        }

        public bool IsSitting => isSitting;
        /// <summary>
        /// True only once a model exists and its graph was built, meaning idle and animation calls
        /// will take effect.
        /// </summary>
        public bool ModelReady => modelInstance != null && playableGraph.IsValid();
        public Transform ModelRoot => modelInstance != null ? modelInstance.transform : null;
        private static bool HeldItemMatches(string meshName, string wanted)
        {
            // Null, empty, "None" and "none" match nothing. Otherwise the value is a "|"-separated
            // list of substrings; "Coffee|Latte" matches "held_Latte_Cup".
            if (string.IsNullOrEmpty(wanted) || wanted == "None" || wanted == "none") return false;
            foreach (var w in wanted.Split('|'))
                if (w.Length > 0 && meshName.Contains(w)) return true;
            return false;
        }
        /// <summary>
        /// Passing null falls back to the saved customization's held item. Meshes are filtered
        /// again immediately.
        /// </summary>
        public void SetHeldItemTransient(string meshNamePart) { transientHeldItem = meshNamePart; FilterMeshes(); }

        /// <summary>Height for placing the name tag: higher when seated on
        /// a sofa, bar stool or chair.</summary>
        public float NameTagHeight
        {
            get
            {
                // Seated on furniture the tag sits at 1.5; standing and floor sitting use 1.2.
                if (isSitting && (currentSitType == SitType.Sofa
                                 || currentSitType == SitType.BarStool
                                 || currentSitType == SitType.Chair))
                    return 1.5f;
                return 1.2f;
            }
        }
        public bool IsGettingUp => isGettingUp;
        /// <summary>Mid-transition (sitting or getting up) — don't let logic move us.</summary>
        public bool IsBusy => isSitting || isGettingUp;

        /// <summary>
        /// Sit on floor (no furniture, no facing).
        /// Uses the floor sit animation.
        /// </summary>
        public void SitOnFloor()
        {
            // Ignored while seated or getting up. Seat rotation -1 records that there is no seat
            // to face.
            if (isSitting || isGettingUp) return;
            isSitting = true;
            currentSitType = SitType.Floor;
            sitFurnitureRotation = -1; // -1 = floor, no facing
            // Without a floor sit clip, the character counts as seated but the current clip keeps
            // playing.
            if (floorSitClip != null && playableGraph.IsValid())
            {
                var output = (AnimationPlayableOutput)playableGraph.GetOutput(0);
                if (currentClipPlayable.IsValid()) currentClipPlayable.Destroy();
                currentClipPlayable = AnimationClipPlayable.Create(playableGraph, floorSitClip);
                output.SetSourcePlayable(currentClipPlayable);
            }
        }

        /// <summary>
        /// Play drink with optional glass pickup + loop.
        /// tallGlass = cocktail/wine glass (separate pickup clip)
        /// Pickup → drink once (with item), then loop forever.
        /// </summary>
        public bool PlayDrinkAnimation(bool tallGlass = false)
        {
            // Standing characters cannot drink, and false is returned. True means a loop clip was
            // found and started, either directly or after its pickup clip.
            if (!isSitting) return false;
            AnimationClip pickup = null;
            AnimationClip drinkLoop = null;

            // Glass variant when holding tall glass (cocktail)
            if (tallGlass)
            {
                // Only floor sits have their own glass clips; every other seat uses the sofa
                // variant. Example: a chair with a tall glass asks for "Sofa_Glass_Pickup" and
                // "Sofa_Glass_Drink_Loop".
                string suffix = currentSitType == SitType.Floor ? "Floor_Glass" : "Sofa_Glass";
                pickup = FindClip($"{suffix}_Pickup");
                drinkLoop = FindClip($"{suffix}_Drink_Loop");
                // If the glass loop is missing, the code falls through to the cup clips below.
                if (drinkLoop != null)
                {
                    if (pickup != null) seatedLoopRoutine = StartCoroutine(PickupThenDrinkLoop(pickup, drinkLoop));
                    else PlayClipLooping(drinkLoop);
                    return true;
                }
            }

            switch (currentSitType)
            {
                case SitType.Sofa:
                case SitType.BarStool:
                    // Bar stools share the sofa cup clips.
                    pickup = sofaCupPickupClip; drinkLoop = sofaCupDrinkClip; break;
                case SitType.Chair:
                    pickup = chairCupPickupClip; drinkLoop = chairCupDrinkClip; break;
                case SitType.Floor:
                    pickup = floorCupPickupClip; drinkLoop = floorCupDrinkClip; break;
            }

            // No loop clip for this seat returns false and leaves the current clip playing.
            if (drinkLoop == null) return false;

            if (pickup != null) seatedLoopRoutine = StartCoroutine(PickupThenDrinkLoop(pickup, drinkLoop));
            else PlayClipLooping(drinkLoop);

            return true;
        }

        /// <summary>
        /// Stop seated looping.
        /// </summary>
        private void StopSeatedLoop()
        {
            // Stops the pending pickup coroutine and clears the loop flags, but leaves the current
            // clip in place, so callers choose what plays next.
            if (seatedLoopRoutine != null)
            {
                StopCoroutine(seatedLoopRoutine);
                seatedLoopRoutine = null;
            }
            isLoopingClip = false;
            isLoopPaused = false;
        }

        /// <summary>
        /// Plays the pickup once and waits its length in scaled time. The loop starts only if the
        /// character is still seated by then.
        /// </summary>
        private System.Collections.IEnumerator PickupThenDrinkLoop(AnimationClip pickup, AnimationClip drinkLoop)
        {
            // Phase 1: pickup glass (play once, no loop)
            PlayClipDirect(pickup);
            yield return new UnityEngine.WaitForSeconds(pickup.length);
            if (isSitting) PlayClipLooping(drinkLoop);
            // The handle is cleared when the routine ends, so StopSeatedLoop does not stop a
            // finished coroutine.
            seatedLoopRoutine = null;
        }

        /// <summary>
        /// The clip plays normally; the looping flags make Update pause at its end and restart it,
        /// so no wrap mode is needed.
        /// </summary>
        private void PlayClipLooping(AnimationClip clip)
        {
            if (!playableGraph.IsValid() || clip == null) return;
            var output = (AnimationPlayableOutput)playableGraph.GetOutput(0);
            if (currentClipPlayable.IsValid()) currentClipPlayable.Destroy();
            currentClipPlayable = AnimationClipPlayable.Create(playableGraph, clip);
            output.SetSourcePlayable(currentClipPlayable);
            isLoopingClip = true;
            isLoopPaused = false;
            loopingClipRef = clip;
        }

        /// <summary>
        /// Play eat animation with pickup + loop.
        /// </summary>
        public bool PlayEatAnimation()
        {
            // Floor sits have no eat clips, so this returns false for them, as for standing
            // characters.
            if (!isSitting) return false;
            AnimationClip eatLoop = null;
            switch (currentSitType)
            {
                case SitType.Sofa:
                case SitType.BarStool:
                    eatLoop = sofaFoodEatClip; break;
                case SitType.Chair:
                    eatLoop = chairFoodEatClip; break;
            }
            if (eatLoop == null) return false;

            // Pickup food first (phase 1, plays once)
            AnimationClip pickup = currentSitType == SitType.Chair
                ? chairFoodPickupClip : sofaFoodPickupClip;
            if (pickup != null)
            {
                seatedLoopRoutine = StartCoroutine(PickupThenDrinkLoop(pickup, eatLoop));
            }
            else
            {
                PlayClipLooping(eatLoop);
            }
            return true;
        }

        /// <summary>
        /// Random seated idle (chair only has 2 variants, sofa/floor use drink loop).
        /// </summary>
        public void PlaySeatedIdle()
        {
            // Only chairs have seated idle clips. One of the two is picked at random and played
            // once, and Update holds it on its last frame.
            if (!isSitting || currentSitType != SitType.Chair) return;
            AnimationClip idle = UnityEngine.Random.value > 0.5f
                ? chairIdleClip1 : chairIdleClip2;
            if (idle != null) PlayClipDirect(idle);
        }

        // ========== HELPERS ==========

        public bool CanDrink()
        {
            // Uses the same seat-to-cup-loop choice as PlayDrinkAnimation's cup path, without the
            // tall-glass variant.
            if (!isSitting) return false;
            return currentSitType switch
            {
                SitType.Sofa => sofaCupDrinkClip != null,
                SitType.Chair => chairCupDrinkClip != null,
                SitType.BarStool => sofaCupDrinkClip != null, // fallback
                SitType.Floor => floorCupDrinkClip != null,
                _ => false
            };
        }

        /// <summary>
        /// Clears only the looping flag, so Update treats the clip as one-shot: held at its end
        /// when seated, rewound when standing.
        /// </summary>
        private void PlayClipDirect(AnimationClip clip)
        {
            if (!playableGraph.IsValid() || clip == null) return;
            isLoopingClip = false; // One-shot, direct
            var output = (AnimationPlayableOutput)playableGraph.GetOutput(0);
            if (currentClipPlayable.IsValid()) currentClipPlayable.Destroy();
            currentClipPlayable = AnimationClipPlayable.Create(playableGraph, clip);
            output.SetSourcePlayable(currentClipPlayable);
        }

        private void FilterMeshes()
        {
            // Runs only once both the model and a customization exist. The defaults below stand in
            // for unset fields.
            if (modelInstance == null || customization == null) return;

            string top = customization.topStyle ?? "Tshirt";
            string bottom = customization.bottomStyle ?? "Pants_Long";
            string apron = customization.apronStyle ?? "None";
            string hair = customization.hairStyle ?? "none";
            string acc = customization.accessory ?? "none";
            string beard = customization.beardStyle ?? "none";
            // A transient held item, such as one set by an action, takes priority over the saved
            // one.
            string heldItem = transientHeldItem ?? customization.heldItem ?? "None";

            var renderers = modelInstance.GetComponentsInChildren<Renderer>(true);
            foreach (var rend in renderers)
            {
                // Drop any ".001"-style suffix before matching names.
                string meshName = rend.gameObject.name.Split('.')[0];

                // ---- Body ----
                if (meshName == "Body_Head")
                {
                    rend.enabled = true; // Always visible (head)
                }
                else if (meshName.StartsWith("Body_") && meshName != "Body_Head"
                         && meshName != "Body_Mouth" && !meshName.StartsWith("Body_Eye_"))
                {
                    rend.enabled = true; // Legs, chest, arms — always visible
                }

                // ---- Clothes ----
                else if (meshName.StartsWith("Clothes_Top_"))
                {
                    // Only the one matching top shows. Example: top "Hoodie" shows
                    // "Clothes_Top_Hoodie" and hides every other top; "None" hides all of them.
                    rend.enabled = top != "None" && meshName == $"Clothes_Top_{top}";
                }
                else if (meshName.StartsWith("Clothes_Legs_"))
                {
                    rend.enabled = bottom != "None" && meshName == $"Clothes_Legs_{bottom}";
                }
                else if (meshName.StartsWith("Clothes_Apron_"))
                {
                    // Apron values carry their own "Apron_" prefix, as GetAvailableMeshes returns
                    // them. "Apron_Cafe" shows "Clothes_Apron_Cafe".
                    rend.enabled = apron != "None" && meshName == $"Clothes_{apron}";
                }

                // ---- Beard (separate mesh) ----
                else if (meshName.StartsWith("Beard_"))
                {
                    // Beard, hair and accessory values are full mesh names, compared exactly.
                    rend.enabled = beard != "none" && beard != "None" && meshName == beard;
                }
                else
                {
                    // ---- Hair ----
                    if (meshName.StartsWith("Hair_") && meshName != "Hair_Acc_Band")
                    {
                        // The matching hair mesh is shown and the loop moves on. A non-matching
                        // hair mesh is hidden and still passes through the checks below.
                        bool flag = hair != "none" && hair != "None" && meshName == hair;
                        rend.enabled = flag;
                        if (flag) continue; // Hair found, skip accessory check
                    }

                    // ---- Accessory (separate from hair) ----
                    if (meshName.StartsWith("Accessory_") || meshName == "Hair_Acc_Band")
                    {
                        // "Hair_Acc_Band" counts as an accessory, not as hair.
                        rend.enabled = acc != "none" && acc != "None" && meshName == acc;
                    }
                    else if (meshName == "Body_Mouth")
                    {
                        // The grafted mouth shows unless the mouth style is "None".
                        rend.enabled = MouthTexture(customization.mouthStyle) != null;
                    }
                    else if (meshName.StartsWith("Body_Eye_"))
                    {
                        // Grafted irises show only for a custom eye style.
                        rend.enabled = CustomEyes;
                    }

                    // ---- Held items ----
                    else if (meshName.StartsWith("held_") || meshName.StartsWith("item_") || meshName.StartsWith("Item_")
                             || meshName == "Tray" || meshName.Contains("Cupcake") || meshName.Contains("Coffee")
                             || meshName.Contains("Milkshake") || meshName.Contains("Cake") || meshName.Contains("IceCream")
                             || meshName.Contains("Latte"))
                    {
                        rend.enabled = HeldItemMatches(meshName, heldItem);
                    }

                    // ---- Eyes / leaf meshes ----
                    else if (meshName.Contains("Eye") && meshName != "Body_Head")
                    {
                        rend.enabled = true;
                    }
                    else if (meshName.EndsWith("_Leaf"))
                    {
                        rend.enabled = false;
                    }
                }
            }
        }

        private void SetupMaterials()
        {
            if (modelInstance == null) return;

            // Missing customization gives skin tone 3, hair colour 3 and the named swatch colours.
            int skinTone = customization?.skinTone ?? 3;
            int hairColor = customization?.hairColor ?? 3;
            string topColor = customization?.topColor ?? "Matcha";
            string bottomColor = customization?.bottomColor ?? "Espresso";

            // Load textures once (avoid repeated Resources lookups)
            var skinTex = Resources.Load<Texture2D>($"Characters/MintyKit/Textures/Skintone_{skinTone}");
            var eyesTex = Resources.Load<Texture2D>("Characters/MintyKit/Textures/T_EyesTexture");
            var topTex = Resources.Load<Texture2D>($"Characters/MintyKit/Textures/Swatch Colours/{topColor}");
            var botTex = Resources.Load<Texture2D>($"Characters/MintyKit/Textures/Swatch Colours/{bottomColor}");
            // The hair colour is padded to two digits, so 3 loads "Haircolour_03".
            var hairTex = Resources.Load<Texture2D>($"Characters/MintyKit/Textures/Haircolour/Haircolour_{hairColor:D2}");

            // Inactive renderers are not included; they are retextured on a later call once
            // active.
            var renderers = modelInstance.GetComponentsInChildren<Renderer>();
            foreach (var renderer in renderers)
            {
                // Grafted mouth and eye meshes are skipped; Graft and ApplyFaceStyle texture them.
                if (renderer.name == "Body_Mouth" || renderer.name.StartsWith("Body_Eye_")) continue;
                // renderer.materials returns instanced copies, which are edited here and assigned
                // back at the end of the loop. Matching reads the shared material names.
                var materials = renderer.materials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var mat = materials[i];
                    string matName = renderer.sharedMaterials[i]?.name ?? "";

                    // Checks run in this order and the first substring match wins. A material
                    // whose name has both "Hair" and "Skin" gets the skin texture.
                    if (matName.Contains("Skin") && skinTex != null)
                        mat.mainTexture = skinTex;
                    else if (matName.Contains("Eyes") && eyesTex != null)
                    {
                        mat.mainTexture = eyesTex;
                        SetupTransparentMaterial(mat);
                        // The painted-eye material is kept for expressions, alpha and iris
                        // switching. If more than one matches, the last one wins.
                        eyesMaterial = mat;
                        var scale = mat.GetTextureScale("_BaseMap");
                        var offset = mat.GetTextureOffset("_BaseMap");
                        Debug.Log($"[Eyes Init] mat={matName}, tex={eyesTex.name}, size={eyesTex.width}x{eyesTex.height}, wrap={eyesTex.wrapMode}, scale={scale}, offset={offset}");
                    }
                    else if (matName.Contains("Clothes_Top") && topTex != null)
                        mat.mainTexture = topTex;
                    else if ((matName.Contains("Clothes_Legs") || matName.Contains("Shoes")) && botTex != null)
                        mat.mainTexture = botTex;
                    else if (matName.Contains("Hair") && hairTex != null)
                        mat.mainTexture = hairTex;
                }
                renderer.materials = materials;
            }

            // Apply the chosen mouth and iris textures over the grafted face parts.
            ApplyFaceStyle(face, customization, eyesMaterial);
            // ApplyFaceStyle just put the open-eye texture on the custom irises, so the closed
            // flag is reset to match.
            eyesShownClosed = false;
            // ApplyFaceStyle sets the painted irises' alpha to 0 or 1, so an ongoing fade is
            // applied again on top.
            if (shownAlpha < 1f) SetAlpha(shownAlpha);

            // Clearing this makes the next UpdateFace write the mouth texture even if its name has
            // not changed.
            shownMouth = null;
        }

        private Texture2D ProcessEyesTexture(Texture2D original)
        {
            // Create readable copy
            var rt = RenderTexture.GetTemporary(original.width, original.height, 0);
            Graphics.Blit(original, rt);
            RenderTexture.active = rt;

            var result = new Texture2D(original.width, original.height, TextureFormat.ARGB32, false);
            result.ReadPixels(new Rect(0, 0, original.width, original.height), 0, 0);
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);

            // Convert white to transparent
            var pixels = result.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // If pixel is white-ish (all channels > 0.95), make transparent
                if (p.r > 0.95f && p.g > 0.95f && p.b > 0.95f)
                    pixels[i] = new Color(1, 1, 1, 0);
                else
                    pixels[i] = new Color(p.r, p.g, p.b, 1); // Everything else fully opaque
            }
            result.SetPixels(pixels);
            result.Apply();

            return result;
        }

        /// <summary>
        /// Same blend setup as MakeTransparent, at queue 3000, so the grafted face parts at 3001
        /// draw after this material.
        /// </summary>
        private void SetupTransparentMaterial(Material mat)
        {
            // Convert to transparent rendering mode
            mat.SetFloat("_Surface", 1); // 1 = Transparent
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            SetAlphaChannelBlend(mat);
            mat.SetInt("_ZWrite", 0);
            mat.renderQueue = 3000;
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        }

        /// <summary>
        /// Set eye expression. Swaps UV offset on the transparent Eyes material.
        /// </summary>
        public void SetExpression(EyeExpression expression)
        {
            // Asking again for the current non-Normal expression is ignored, which keeps its
            // original reset time. Normal is always applied again.
            if (eyesMaterial == null) return;
            if (expression == currentExpression && expression != EyeExpression.Normal)
                return;
            currentExpression = expression;

            Vector2 offset = expression switch
            {
                EyeExpression.Normal => new Vector2(0f, 0f),
                EyeExpression.Happy => new Vector2(0.232f, -0.036f),
                EyeExpression.Laugh => new Vector2(0.474f, -0.029f),
                EyeExpression.Blink => new Vector2(-0.485f, 0.747f),
                EyeExpression.Sad => new Vector2(0.020f, -0.300f),
                _ => Vector2.zero
            };

            // Both the legacy and the newer main texture names get the offset, so either shader
            // family picks it up.
            eyesMaterial.SetTextureOffset("_MainTex", offset);
            eyesMaterial.SetTextureOffset("_BaseMap", offset);

            // SetTextureOffset only writes offset; _ST (scale+offset) is what the shader samples.
            Vector4 st = new Vector4(1, 1, offset.x, offset.y);
            if (eyesMaterial.HasProperty("_MainTex_ST")) eyesMaterial.SetVector("_MainTex_ST", st);
            if (eyesMaterial.HasProperty("_BaseMap_ST")) eyesMaterial.SetVector("_BaseMap_ST", st);

            var tex = eyesMaterial.GetTexture("_BaseMap") ?? eyesMaterial.mainTexture;
            // Repeat wrap lets offsets outside 0..1, such as the blink's negative x, sample
            // wrapped texture instead of clamped edge pixels.
            if (tex != null) tex.wrapMode = TextureWrapMode.Repeat;
            // The method is marked Conditional, so this call and its arguments are compiled out
            // unless MC_EYE_LOG is defined.
            EyeLogExpression(expression, offset, tex);

            // Non-Normal expressions return to Normal after 3 seconds; Update shortens this for
            // blinks.
            if (expression != EyeExpression.Normal)
                expressionResetTime = Time.time + EXPRESSION_DURATION;
        }

        /// <summary>
        /// Static, so the panel's toggle and slider values are shared by every character.
        /// </summary>
        private static bool showEyeDebugUI = false;
        private static float debugOffsetX = 0f;
        private static float debugOffsetY = 0f;
        private static bool debugLockOffset = false;

        private void OnGUI()
        {
            // Draws only for a character with a PlayerController and painted eyes, while the F5
            // panel is on.
            if (!showEyeDebugUI || eyesMaterial == null || playerController == null) return;

            float w = 300f, h = 180f;
            // The panel is 300 by 180 pixels, 20 pixels in from the top-right corner.
            float x = Screen.width - w - 20f, y = 20f;
            GUI.Box(new Rect(x, y, w, h), "Eye UV Debug (F5 to close)");

            float labelW = 60f;
            float sliderW = w - labelW - 30f;
            float rowH = 25f;
            float rowY = y + 30f;

            GUI.Label(new Rect(x + 10f, rowY, labelW, rowH * 0.8f), $"X: {debugOffsetX:F3}");
            debugOffsetX = GUI.HorizontalSlider(new Rect(x + labelW + 10f, rowY + 5f, sliderW, rowH * 0.8f), debugOffsetX, -1f, 1f);

            GUI.Label(new Rect(x + 10f, rowY + rowH, labelW, rowH * 0.8f), $"Y: {debugOffsetY:F3}");
            debugOffsetY = GUI.HorizontalSlider(new Rect(x + labelW + 10f, rowY + rowH + 5f, sliderW, rowH * 0.8f), debugOffsetY, -1f, 1f);

            if (GUI.Button(new Rect(x + 10f, rowY + rowH * 2f, 80f, rowH), "Reset"))
            {
                debugOffsetX = 0f;
                debugOffsetY = 0f;
            }

            // Preset buttons
            GUI.Label(new Rect(x + 10f, rowY + rowH * 3f + 5f, labelW, rowH * 0.8f), "Presets:");
            float btnW = 40f, btnH = 22f;
            float startX = x + labelW + 15f;
            float startY = rowY + rowH * 3f + 3f;
            // These presets use the same offsets as SetExpression's Normal, Happy, Laugh, Blink
            // and Sad.
            if (GUI.Button(new Rect(startX, startY, btnW, btnH), "•")) { debugOffsetX = 0f; debugOffsetY = 0f; }
            if (GUI.Button(new Rect(startX + 44f, startY, btnW, btnH), "^")) { debugOffsetX = 0.232f; debugOffsetY = -0.036f; }
            if (GUI.Button(new Rect(startX + 88f, startY, btnW, btnH), "<")) { debugOffsetX = 0.474f; debugOffsetY = -0.029f; }
            if (GUI.Button(new Rect(startX + 132f, startY, btnW, btnH), "—")) { debugOffsetX = -0.485f; debugOffsetY = 0.747f; }
            if (GUI.Button(new Rect(x + 10f, rowY + rowH * 4f + 5f, 40f, btnH), "U")) { debugOffsetX = 0.02f; debugOffsetY = -0.300f; }

            // Applied every GUI event while the panel is open, so the slider values override any
            // expression offset until F5 closes it.
            SetEyeOffset(new Vector2(debugOffsetX, debugOffsetY));
        }

        public void SetEyeOffset(Vector2 offset)
        {
            // Writes the offset the same way SetExpression does, but leaves currentExpression and
            // the reset timer alone.
            if (eyesMaterial == null) return;
            eyesMaterial.SetTextureOffset("_MainTex", offset);
            eyesMaterial.SetTextureOffset("_BaseMap", offset);
            Vector4 st = new Vector4(1, 1, offset.x, offset.y);
            if (eyesMaterial.HasProperty("_MainTex_ST")) eyesMaterial.SetVector("_MainTex_ST", st);
            if (eyesMaterial.HasProperty("_BaseMap_ST")) eyesMaterial.SetVector("_BaseMap_ST", st);
            var tex = eyesMaterial.GetTexture("_BaseMap") ?? eyesMaterial.mainTexture;
            if (tex != null) tex.wrapMode = TextureWrapMode.Repeat;
            EyeLogOffset(offset, tex);
        }

        [System.Diagnostics.Conditional("MC_EYE_LOG")]
        private void EyeLogExpression(EyeExpression expression, Vector2 offset, Texture tex)
        {
            var scale = eyesMaterial.GetTextureScale("_BaseMap");
            var actualOffset = eyesMaterial.GetTextureOffset("_BaseMap");
            Debug.Log($"[Eyes] Expression={expression}, targetOffset={offset}, actualOffset={actualOffset}, scale={scale}, tex={tex?.name}, wrap={tex?.wrapMode}");
        }

        [System.Diagnostics.Conditional("MC_EYE_LOG")]
        private void EyeLogOffset(Vector2 offset, Texture tex)
        {
            Debug.Log($"[Eyes] SetEyeOffset: {offset}, tex={tex?.name}, wrap={tex?.wrapMode}");
        }

        public void SetExpressionFromMessage(string message)
        {
            // A Normal result is ignored, so plain chat does not cut short an expression already
            // showing.
            var emo = ParseEmoticon(message);
            if (emo != EyeExpression.Normal) SetExpression(emo);
        }

        public static EyeExpression ParseEmoticon(string message)
        {
            // Checks run from laugh to happy to blink to sad, and the first group with a match
            // wins; "haha :(" gives Laugh. Text is lowered first, so ":D" matches ":d" and "LOL"
            // matches "lol".
            if (string.IsNullOrEmpty(message)) return EyeExpression.Normal;
            string lower = message.ToLower();

            // Laugh
            if (lower.Contains("xd") || lower.Contains("lol") || lower.Contains("lmao") || lower.Contains("rofl") || lower.Contains(":d") || lower.Contains("haha") || lower.Contains("😂") || lower.Contains("🤣"))
                return EyeExpression.Laugh;

            // Happy
            if (lower.Contains(":)") || lower.Contains(":-)") || lower.Contains("^^") || lower.Contains("^_^") || lower.Contains("😊") || lower.Contains("😄")
                || lower.Contains("<3") || message.Contains("❤") || message.Contains("♥") || lower.Contains(":heart:") || lower.Contains("love"))
                return EyeExpression.Happy;

            // Blink (tired/neutral)
            if (lower.Contains("-_-") || lower.Contains("-.-") || lower.Contains("zzz") || lower.Contains("😑") || lower.Contains("😐"))
                return EyeExpression.Blink;

            // Sad
            if (lower.Contains(":(") || lower.Contains(":-(") || lower.Contains("t_t") || lower.Contains(";_;") || lower.Contains("😢") || lower.Contains("😭"))
                return EyeExpression.Sad;

            return EyeExpression.Normal;
        }

        private void OnDestroy()
        {
            // The graph is not destroyed with the GameObject and has to be released here.
            if (playableGraph.IsValid()) playableGraph.Destroy();
        }

        /// <summary>Refresh appearance from saved customization (called when shop saves)</summary>
        public void RefreshCustomization()
        {
            // Destroy ALL playables
            if (playableGraph.IsValid()) playableGraph.Destroy();

            // Re-load saved customization
            customization = CharacterCustomization.Load("player_character");

            // Destroy old model
            if (modelInstance != null) Destroy(modelInstance);

            // Respawn everything
            SpawnModel();
            SetupMaterials();
            // A fresh graph starts on idle, so the walk state is cleared for the next Update to
            // choose again.
            wasMoving = false;

            // Re-apply current sit animation
            if (isSitting && sitFurnitureRotation >= 0)
                PlaySitAnimation(currentSitType, sitFurnitureRotation);
            else if (isSitting)
            {
                isSitting = false;
                SitOnFloor();
            }
            else
                PlayAnimation(idleAnimation);
        }

        /// <summary>
        /// Apply new customization without destroying/respawning model.
        /// Much faster for live preview — just filters meshes and reapplies materials.
        /// </summary>
        public void ApplyCustomizationLive(CharacterCustomization newCustomization)
        {
            // Keeps the model, graph and grafted face, and only re-filters meshes and reapplies
            // textures.
            customization = newCustomization;
            FilterMeshes();
            SetupMaterials();
        }

        /// <summary>
        /// Get list of available meshes in a model file for a given category.
        /// </summary>
        public static string[] GetAvailableMeshes(string category)
        {
            // Always reads the fixed prefab path, not an instance's modelPath. An unknown category
            // or a missing prefab gives an empty array.
            var prefab = Resources.Load<GameObject>($"Characters/MintyKit/Character/Character_All");
            if (prefab == null) return new string[0];
            var meshes = new System.Collections.Generic.List<string>();

            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (var rend in renderers)
            {
                string name = rend.gameObject.name.Split('.')[0];
                string match = null;

                // Limit option discovery to the shop's explicitly managed
                // categories, so placeholder meshes don't show up as options.
                if (category == "Hair" && name.StartsWith("Hair_") && name != "Hair_Acc_Band") match = name;
                else if (category == "Top" && name.StartsWith("Clothes_Top_")) match = name.Replace("Clothes_Top_", "");
                else if (category == "Bottom" && name.StartsWith("Clothes_Legs_")) match = name.Replace("Clothes_Legs_", "");
                else if (category == "Apron" && name.StartsWith("Clothes_Apron_")) match = name.Replace("Clothes_", "");
                else if (category == "Accessory" && (name.StartsWith("Accessory_") || name == "Hair_Acc_Band")) match = name;
                else if (category == "Face" && name.StartsWith("Beard_")) match = name;

                // Duplicates, such as "Hair_Bob" and "Hair_Bob.001" after the split, are listed
                // once, in hierarchy order.
                if (!string.IsNullOrEmpty(match) && !meshes.Contains(match)) meshes.Add(match);
            }

            return meshes.ToArray();
        }

        /// <summary>Find an animation clip by name across the model and the clips folder in Resources</summary>
        public static AnimationClip FindClip(string name)
        {
            // Built once per run. Model clips come first, skipping "__preview" names; clips in the
            // separate folder then replace same-named ones. Clips added to Resources later are not
            // picked up.
            if (clipLibrary == null)
            {
                clipLibrary = new System.Collections.Generic.Dictionary<string, AnimationClip>();
                foreach (var c in Resources.LoadAll<AnimationClip>("Characters/MintyKit/Character/Character_All"))
                    if (!c.name.StartsWith("__preview")) clipLibrary[c.name] = c;
                // Separate clips live beside the model and override same-name ones.
                foreach (var c in Resources.LoadAll<AnimationClip>("Characters/MintyKit/Clips"))
                    clipLibrary[c.name] = c;
            }
            // The table is built even for a null name, which then returns null.
            if (name == null) return null;
            return clipLibrary.TryGetValue(name, out var clip) ? clip : null;
        }

        /// <summary>Swap locomotion clips — cart and broom characters walk/idle differently.</summary>
        public void SetLocomotion(string walkClipName, string idleClipName = null)
        {
            // A missing or null clip name clears that override, so SetLocomotion("X") with no idle
            // name puts the normal idle back.
            walkClipOverride = FindClip(walkClipName);
            idleClipOverride = FindClip(idleClipName);
            // The new locomotion clip plays at once only when the character is standing and not
            // acting; otherwise the next walk or idle switch picks it up.
            if (!isSitting && !actionActive && playableGraph.IsValid())
                PlayAnimation(wasMoving ? walkAnimation : idleAnimation);
        }

        /// <summary>Current 8-way facing index (0..7, 45° apart) for choosing directional clips.</summary>
        public int Direction => currentDirection;

        /// <summary>
        /// Yaw of the model in degrees around the world up axis, or -1 when
        /// there is no model.
        /// </summary>
        public float ModelYaw =>
            modelInstance != null ? modelInstance.transform.eulerAngles.y : -1f;

        /// <summary>
        /// Turn to one of the eight facings (0..7).  Ignored while sitting.
        /// </summary>
        public void SetDirection(int direction)
        {
            // Out-of-range indices, seating and an unchanged facing are ignored, so the model is
            // not re-rotated for nothing.
            if (modelInstance == null || isSitting || direction < 0 || direction > 7) return;
            if (direction == currentDirection) return;
            currentDirection = direction;
            ApplyRotation();
        }

        /// <summary>
        /// Face a world point on the ground plane, quantised to the eight facings.
        /// If the point is directly above/below the position, the previous facing stays.
        /// </summary>
        public void FacePoint(Vector3 worldPoint)
        {
            // Height difference is removed first, so facing depends only on ground-plane
            // direction.
            if (modelInstance == null || isSitting) return;
            Vector3 delta = worldPoint - transform.position;
            delta.y = 0f;
            if (delta.sqrMagnitude < 0.0001f) return;
            UpdateDirectionFromDelta(delta);
            ApplyRotation();
        }

        /// <summary>Playing a clip of our own.  IsMoving or the next Update takes it back.</summary>
        public bool IsActing => actionActive;

        // Every action that has played, newest last (at most 400 entries).
        public static readonly System.Collections.Generic.List<string> ActionLog = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Play one of the character's own clips, choreographed: it plays
        /// through (or loops for seconds) and the character holds still.
        /// IsMoving cancels the action.
        /// </summary>
        /// <param name="thenClip">runs when the action finishes,
        /// instead of flicking straight back to idle, keeping the held item.</param>
        public bool PlayAction(string clipName, bool loop = false, float seconds = 0f, string heldItem = null,
            System.Action onDone = null, string thenClip = null, bool thenLoop = false, float thenSeconds = 0f)
        {
            // Fails without changes when the clip is unknown, the graph is missing or a get-up is
            // running. A running action is finished first, and its callback fires.
            var clip = FindClip(clipName);
            if (clip == null || !playableGraph.IsValid() || isGettingUp) return false;
            if (actionActive) FinishAction(false);

            // Every character writes to this shared static log, one "time|object|clip" line per
            // action. The oldest entry is dropped once the count passes 400.
            ActionLog.Add(System.DateTime.UtcNow.ToString("HH:mm:ss.f") + "|" + gameObject.name + "|" + clipName);
            if (ActionLog.Count > 400) ActionLog.RemoveAt(0);

            actionActive = true;
            actionLoop = loop;
            // One-shot actions end after the clip length: a 2.4 s clip started at 10.0 ends at
            // 12.4. Loops end after the given seconds, or run until movement or CancelAction when
            // seconds is 0.
            actionEndTime = loop ? (seconds > 0f ? Time.time + seconds : float.MaxValue) : Time.time + clip.length;
            actionDone = onDone;
            actionThen = thenClip;
            actionThenLoop = thenLoop;
            actionThenSeconds = thenSeconds;
            actionHeld = heldItem;
            actionOwnsHeld = heldItem != null;
            // A non-null held item replaces the shown one, and the earlier one is restored when
            // the action finishes. A null held item leaves the current one in place.
            if (actionOwnsHeld) { actionHeldBefore = transientHeldItem; SetHeldItemTransient(heldItem); }

            var output = (AnimationPlayableOutput)playableGraph.GetOutput(0);
            if (currentClipPlayable.IsValid()) currentClipPlayable.Destroy();
            currentClipPlayable = AnimationClipPlayable.Create(playableGraph, clip);
            output.SetSourcePlayable(currentClipPlayable);
            // Clearing the loop flag keeps the seated drink-loop pausing out of the way once the
            // action ends.
            isLoopingClip = false;
            return true;
        }

        /// <summary>
        /// Put a clip into a manual playable-time state and evaluate the pose
        /// at the given time.
        /// </summary>
        public bool ExportPose(string clipName, float time)
        {
            var clip = FindClip(clipName);
            if (clip == null || !playableGraph.IsValid()) return false;
            // An action for this clip is started, looping with no end, unless that clip is already
            // the one playing.
            if (!actionActive || !currentClipPlayable.IsValid() ||
                currentClipPlayable.GetAnimationClip() != clip)
            {
                PlayAction(clipName, loop: true);
            }
            // In Manual mode, game time no longer advances the graph, and the pose stays at the
            // exported time until ResumeRealtime.
            playableGraph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            // Times beyond the clip wrap around: 3.5 s on a 1.2 s clip samples 1.1 s.
            currentClipPlayable.SetTime(Mathf.Repeat(time, clip.length));
            playableGraph.Evaluate();
            return true;
        }

        /// <summary>Restore the graph after manual export evaluation.</summary>
        public void ResumeRealtime()
        {
            if (playableGraph.IsValid())
                playableGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
        }

        /// <summary>Stop acting and put the character back to its idle.</summary>
        public void CancelAction() { if (actionActive) FinishAction(true); }

        private bool UpdateAction()
        {
            if (!actionActive) return false;

            // Movement cancels actions only for standing characters; a seated action plays on.
            bool moving = !isSitting && (playerController != null ? playerController.IsMoving : externalMoving);

            // Clip done, or cut short by walking off — then what?  A chained
            // action keeps its held item; a plain finish lets idle take over.
            if (!moving && actionThen != null && Time.time >= actionEndTime)
            {
                string next = actionThen; string held = actionHeld;
                bool loops = actionThenLoop; float secs = actionThenSeconds;
                actionThen = null; // one shot
                if (PlayAction(next, loops, secs, held)) return true;
            }
            // Returning false lets the rest of this frame's Update run, so walking starts on the
            // same frame movement cancels the action.
            if (moving || Time.time >= actionEndTime) { FinishAction(true); return false; }

            if (currentClipPlayable.IsValid())
            {
                var clip = currentClipPlayable.GetAnimationClip();
                // A looping action rewinds to 0; a one-shot holds 0.01 s before its end until
                // actionEndTime.
                if (clip != null && currentClipPlayable.GetTime() >= clip.length)
                {
                    if (actionLoop) currentClipPlayable.SetTime(0);
                    else currentClipPlayable.SetTime(clip.length - 0.01f);
                }
            }
            return true;
        }

        private void FinishAction(bool resume)
        {
            // The held item is restored before any clip change, and the callback is read and
            // cleared early so a callback that starts a new action is not cleared afterwards.
            actionActive = false;
            actionThen = null; // a clip cut short by movement never chains
            if (actionOwnsHeld) SetHeldItemTransient(actionHeldBefore);
            actionOwnsHeld = false;
            var done = actionDone;
            actionDone = null;
            // With resume false, the current clip is left for the caller to replace.
            if (resume && playableGraph.IsValid())
            {
                if (isSitting)
                {
                    // Seated: back to the end of the seated clip (in-place), not a floor idle
                    var clip = GetCurrentSitClip();
                    if (clip != null)
                    {
                        var output = (AnimationPlayableOutput)playableGraph.GetOutput(0);
                        if (currentClipPlayable.IsValid()) currentClipPlayable.Destroy();
                        currentClipPlayable = AnimationClipPlayable.Create(playableGraph, clip);
                        // Hold just before the clip's last frame.
                        currentClipPlayable.SetTime(clip.length - 0.01f);
                        output.SetSourcePlayable(currentClipPlayable);
                        isLoopingClip = false;
                    }
                }
                else
                {
                    // Idle plays now; clearing wasMoving lets the next Update switch to walk if
                    // the character is moving.
                    wasMoving = false; // next Update restores walk/idle by movement state
                    PlayAnimation(idleAnimation);
                }
            }
            // Last: a completion callback may start the next action.
            done?.Invoke();
        }

        /// <summary>
        /// "Default" and "Classic" are not named in MouthTexture or EyeTexture and reach them
        /// through their fallbacks, giving the default lips and the painted irises.
        /// </summary>
        public static readonly string[] MouthStyles = { "Default", "Cute", "Cheeky", "Grin", "Sad", "None" };
        public static readonly string[] EyeStyles = { "Classic", "Kawaii", "Starry", "Hearts", "Flat", "Angry", "Sad" };

        // Lip shapes cycled through while talking.
        private static readonly string[] TalkShapes =
        {
            "Lips_s02_a-i", "Lips_s05_e-k-r", "Lips_s10_oh", "Lips_s07_m-b-p",
            "Lips_s03_ah-i", "Lips_s11_o-u-w", "Lips_s06_s-z", "Lips_s09_L",
            "Lips_s08_f-v", "Lips_s01_sh-ch"
        };

        /// <summary>
        /// Starts as the default lip texture name, the one Graft puts on the mouth, so UpdateFace
        /// does not reload it.
        /// </summary>
        private string shownMouth = MouthTexture(null);

        private bool CustomEyes
        {
            get
            {
                // True only when eye meshes were grafted and the chosen eye style has a texture
                // name.
                return face != null && face.eyes.Count > 0
                    && EyeTexture(customization?.eyeStyle) != null;
            }
        }

        /// <summary>Move the mouth for a line, for a time scaled with its length.</summary>
        public void Talk(string message)
        {
            // The talking window runs 0.06 s per character, clamped to 0.8 to 5 s. "ok" gives 0.12
            // and is raised to 0.8; 50 characters give 3.0; 100 give 6.0 and are cut to 5.
            if (mouthMaterial == null || string.IsNullOrEmpty(message)) return;
            // Scales with the line: ~0.06s a character, but never a snap
            // ("ok" still moves the mouth) nor longer than five seconds.
            talkUntil = Time.time + Mathf.Clamp(message.Length * 0.06f, 0.8f, 5f);
        }

        /// <summary>
        /// Say a line with the body to match: the mouth talks, and longer
        /// lines get a standing discussion gesture.
        /// </summary>
        public void Speak(string message)
        {
            // Empty messages and those starting with "[" get no mouth or gesture.
            if (string.IsNullOrEmpty(message) || message.StartsWith("[")) return;
            Talk(message);
            bool moving = playerController != null ? playerController.IsMoving : externalMoving;
            // Short chatter gets the lips alone.
            if (message.Length >= 24 && !isSitting && !actionActive && !moving)
                PlayAction(Random.value < 0.5f ? "Social_Stand_Discussion_1" : "Social_Stand_Discussion_2",
                    loop: true, seconds: Mathf.Clamp(message.Length * 0.06f, 1.5f, 5f));
        }

        /// <summary>
        /// Show a mood on the mouth for a few seconds.
        /// </summary>
        public void SetMouthMood(string mood, float seconds = 3f)
        {
            string tex = null;
            switch (mood)
            {
                case "Upset":     tex = "Lips_s12_Upset"; break;
                case "Sad":       tex = "Lips_s13_Sad"; break;
                case "Angry":     tex = "Lips_s14_Angry"; break;
                case "Thinking":  tex = "Lips_s15_Thinking"; break;
                case "Cheeky":    tex = "Lips_s16_Cheeky"; break;
                case "Cute":      tex = "Lips_s17_Cute"; break;
                case "Surprised": tex = "Lips_s18_Surprised"; break;
                case "Confused":  tex = "Lips_s19_Confused"; break;
                case "Smile":     tex = "Lips_s02_a-i"; break; // mild upturn for a sincere "thanks"
            }
            // An unknown mood gives null, which clears any mood at once because moodUntil becomes
            // 0.
            moodMouth = tex;
            moodUntil = tex != null ? Time.time + seconds : 0f;
        }

        private void UpdateFace()
        {
            // Without a grafted mouth material, both the mouth and the custom-iris blink are
            // skipped.
            if (mouthMaterial == null) return;

            // Eyes first: the mouth logic below returns early while nothing
            // is happening.
            if (CustomEyes)
            {
                // Custom irises blink by swapping to the closed-lid texture.
                bool wantClosed = currentExpression == EyeExpression.Blink;
                // Textures are swapped only when the wanted lid state changes, not every frame.
                if (wantClosed != eyesShownClosed)
                {
                    eyesShownClosed = wantClosed;
                    // The closed-lid texture replaces the style's iris during a blink, and the
                    // style's texture comes back afterwards.
                    var t = FaceTexture(wantClosed ? "Eye_Closed" : EyeTexture(customization.eyeStyle));
                    if (t != null) foreach (var m in face.eyeMaterials) m.mainTexture = t;
                }
            }

            string pick = MouthTexture(customization?.mouthStyle);
            // With mouth style "None" the mouth stays hidden and the talk, mood and seated shapes
            // are not applied.
            if (pick == null) return; // "None" — the face stays blank

            string want = pick;
            // Priority: talking, then a mood, then the seated drinking or eating "oh", then the
            // chosen style.
            if (Time.time < talkUntil)
            {
                // Cycle through genuinely different mouth shapes — see TalkShapes.
                if (Time.time >= nextMouthSwap)
                {
                    // A new shape is picked every 0.08 to 0.14 s, about 7 to 12 changes a second.
                    nextMouthSwap = Time.time
                        + Random.Range(0.08f, 0.14f); // ~7-12Hz word rhythm
                    // Closed m-b-p usually, with the other shapes in between.
                    want = Random.value < 0.25f
                        ? "Lips_s07_m-b-p" : TalkShapes[Random.Range(0, TalkShapes.Length)];
                }
                else want = shownMouth; // hold until the next swap is due
            }
            else if (Time.time < moodUntil && moodMouth != null) want = moodMouth;
            // Drinking or eating while seated: an "oh" mouth.
            else if (isSitting && isLoopingClip && !isLoopPaused
                     && !string.IsNullOrEmpty(transientHeldItem)) want = "Lips_s10_oh";
            // An unchanged mouth is not rewritten.
            if (want == shownMouth) return;

            var tex = FaceTexture(want);
            // A missing texture leaves the current mouth and shownMouth unchanged, so the same
            // texture is tried again next frame.
            if (tex == null) return;
            mouthMaterial.mainTexture = tex;
            shownMouth = want;
        }
    }
}
