/*
 * Turns a 3D character model into pre-rendered 2D sprite frames and plays them on a SpriteRenderer
 * as an eight-direction idle and walk animation. Start builds a CharacterData from the inspector
 * settings and a customization. RenderAllAnimations then asks Character3DRenderer once for every
 * direction of both animations. Each Update compares the transform's position with the previous
 * frame to pick a facing, asks the PlayerController whether the character is moving, and advances
 * one frame whenever the per-state frame timer runs out. SetCustomization only takes effect if it
 * is called before Start, and RefreshAnimations rebuilds every sequence afterwards.
 */
using UnityEngine;
using NorsaVia.Character;

namespace NorsaVia.Character
{
    /// <summary>
    /// 3D character animator using the runtime sprite renderer.
    /// Provides MapleStory/OSRS-style sprite-based character animation.
    /// </summary>
    public class Character3DAnimator : MonoBehaviour
    {
        [Header("Character Settings")]
        [SerializeField] private string modelPath = "Characters/MintyKit/Character/Character_All";
        [SerializeField] private float modelScale = 1f;
        /// <summary>
        /// Copied into CharacterData.modelRotationOffset, like modelScale above, on every Start and
        /// every RefreshAnimations.
        /// </summary>
        [SerializeField] private float rotationOffset = 225f;

        [Header("Animation Names")]
        [SerializeField] private string idleAnimationName = "Wait_Shifting";
        [SerializeField] private string walkAnimationName = "Walk_Loop";

        [Header("Animation Settings")]
        [SerializeField] private float walkFrameRate = 10f;
        [SerializeField] private float idleFrameRate = 4f;
        /// <summary>
        /// Frame count requested from Character3DRenderer per direction; the returned arrays may
        /// hold nulls, which CountValidFrames counts and AdvanceFrame skips.
        /// </summary>
        [SerializeField] private int framesPerAnimation = 8;

        private SpriteRenderer spriteRenderer;
        private NorsaVia.Player.PlayerController playerController;

        /// <summary>
        /// Indexed [direction][frame], with direction 0 to 7 in the order S, SW, W, NW, N, NE, E,
        /// SE used by UpdateDirectionFromDelta and the dirNames table.
        /// </summary>
        private Sprite[][] idleFrames;
        private Sprite[][] walkFrames;
        private int currentFrame;
        private float frameTimer;
        private int currentDirection;
        /// <summary>
        /// Starts at -1 so the first AdvanceFrame always counts as a direction change and begins at
        /// frame 0.
        /// </summary>
        private int lastDirection = -1;
        private bool wasMoving;
        /// <summary>
        /// Position seen by the previous Update; facing is taken from the difference, so movement
        /// from any source turns the sprite.
        /// </summary>
        private Vector3 lastPosition;

        private CharacterData characterData;
        private CharacterCustomization externalCustomization;
        private bool useExternalCustomization;

        void Awake()
        {
            // A SpriteRenderer is guaranteed after Awake, added here when the GameObject has none,
            // so later code only ever assigns sprites.
            spriteRenderer = GetComponent<SpriteRenderer>();
            if (spriteRenderer == null)
            {
                spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
            }
        }

        /// <summary>
        /// Set customization externally (called by PlayerController before Start)
        /// </summary>
        public void SetCustomization(CharacterCustomization customization)
        {
            // Only stored here; Start is the sole reader of these two fields, so the call has to
            // come before Start.
            externalCustomization = customization;
            useExternalCustomization = true;
        }

        void Start()
        {
            playerController = GetComponent<NorsaVia.Player.PlayerController>();
            if (playerController == null)
            {
                Debug.LogWarning("[Character3DAnimator] PlayerController not found on this GameObject!");
            }

            // Create character data with model path and customization
            CharacterCustomization customization;
            // A null external customization falls back to the saved one, the same as when
            // SetCustomization was never called.
            if (useExternalCustomization && externalCustomization != null)
            {
                customization = externalCustomization;
            }
            else
            {
                customization = CharacterCustomization.Load("player_character");
            }

            characterData = new CharacterData("player", "Player", modelPath)
            {
                modelScale = modelScale,
                modelRotationOffset = rotationOffset,
                customization = customization
            };

            // Renders all sixteen direction and animation sequences synchronously, so Start
            // carries the whole rendering cost before the first Update.
            RenderAllAnimations();

            // Shows idle frame 0 for direction 0 (south) straight away, guarded so an empty or
            // null sequence leaves the sprite untouched.
            if (idleFrames != null && idleFrames[0] != null && idleFrames[0].Length > 0 && idleFrames[0][0] != null)
            {
                spriteRenderer.sprite = idleFrames[0][0];
            }

            lastPosition = transform.position;
        }

        void Update()
        {
            if (spriteRenderer == null)
            {
                return;
            }

            // Check if we're actually moving based on position change
            Vector3 currentPos = transform.position;
            Vector3 positionDelta = currentPos - lastPosition;
            // Threshold on squared distance: 0.0001 means more than 0.01 units moved this frame;
            // smaller drift keeps the last facing.
            bool actuallyMoving = positionDelta.sqrMagnitude > 0.0001f;

            // Update direction from actual position change (not click direction)
            if (actuallyMoving)
            {
                UpdateDirectionFromDelta(positionDelta);
            }

            // Prefer the controller's moving state; fall back to position delta detection
            bool isMoving = playerController != null ? playerController.IsMoving : actuallyMoving;

            // Frame length in seconds for the current state, for example 1 / 10 = 0.1 s while
            // walking.
            float frameDuration = 1f / (isMoving ? walkFrameRate : idleFrameRate);
            frameTimer += Time.deltaTime;

            if (frameTimer >= frameDuration)
            {
                // The timer resets to zero rather than subtracting frameDuration, so at most one
                // frame advances per Update and any overshoot is dropped.
                frameTimer = 0f;
                AdvanceFrame(isMoving);
            }

            // Remembered for the state-change check in AdvanceFrame on a later tick.
            wasMoving = isMoving;
            lastPosition = currentPos;
        }

        /// <summary>
        /// Calculate direction based on actual position delta (after movement clamping).
        /// Direction matches the character's actual movement, not the target click.
        /// </summary>
        void UpdateDirectionFromDelta(Vector3 delta)
        {
            // Calculate angle from movement delta
            float angle = Mathf.Atan2(delta.z, delta.x) * Mathf.Rad2Deg;

            // Map angle to 8 directions (inverted left/right for correct sprite facing)
            // Order: S, SW, W, NW, N, NE, E, SE
            if (angle >= -22.5f && angle < 22.5f)
            {
                // Atan2 of (z, x) measures from the +x axis in the ground plane, and each branch
                // spans 45 degrees; for example delta (1, 0, 1) gives 45 degrees and lands in NE
                // (5), while (0, 0, -1) gives -90 and lands in South (0).
                currentDirection = 6; // East
            }
            else if (angle >= 22.5f && angle < 67.5f)
            {
                currentDirection = 5; // NE
            }
            else if (angle >= 67.5f && angle < 112.5f)
            {
                currentDirection = 4; // North
            }
            else if (angle >= 112.5f && angle < 157.5f)
            {
                currentDirection = 3; // NW
            }
            else if (angle >= 157.5f || angle < -157.5f)
            {
                // This band wraps across ±180 degrees, hence the OR; a straight -x move gives
                // exactly 180 and lands here.
                currentDirection = 2; // West
            }
            else if (angle >= -157.5f && angle < -112.5f)
            {
                currentDirection = 1; // SW
            }
            else if (angle >= -112.5f && angle < -67.5f)
            {
                currentDirection = 0; // South
            }
            else
            {
                // Only the band from -67.5 to -22.5 degrees is left for this default.
                currentDirection = 7; // SE
            }
        }

        private void AdvanceFrame(bool isMoving)
        {
            Sprite[] frames = null;

            // Falls back to the idle sequence when the walk frames for this direction are missing,
            // so a moving character still animates.
            if (isMoving && walkFrames != null && currentDirection < walkFrames.Length)
            {
                frames = walkFrames[currentDirection];
            }
            else if (idleFrames != null && currentDirection < idleFrames.Length)
            {
                frames = idleFrames[currentDirection];
            }

            if (frames == null || frames.Length == 0)
            {
                return;
            }

            bool directionChanged = currentDirection != lastDirection;
            bool stateChanged = isMoving != wasMoving;

            // A new direction or a switch between walk and idle restarts the sequence at frame 0
            // instead of carrying over an unrelated frame index.
            if (stateChanged || directionChanged)
            {
                currentFrame = 0;
                lastDirection = currentDirection;
            }
            else
            {
                // Wraps around; with 8 frames, index 7 goes to 0.
                currentFrame = (currentFrame + 1) % frames.Length;
            }

            // Skip null frames
            for (int attempts = 0; frames[currentFrame] == null && attempts < frames.Length; attempts++)
            {
                // Capped at frames.Length attempts, so an all-null sequence cannot loop forever;
                // it then ends on a null slot and the sprite stays as it was.
                currentFrame = (currentFrame + 1) % frames.Length;
            }

            if (frames[currentFrame] != null)
            {
                spriteRenderer.sprite = frames[currentFrame];
            }
        }

        private void RenderAllAnimations()
        {
            Debug.Log("[Character3DAnimator] Rendering character animations (8 directions)...");
            Debug.Log($"[Character3DAnimator] Model: {modelPath}, Idle: {idleAnimationName}, Walk: {walkAnimationName}");

            // Direction names for debugging
            string[] dirNames = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };

            // Render idle animation for all 8 directions
            idleFrames = new Sprite[8][];
            // The direction index is passed straight through as dir, so the sprite arrays follow
            // the S to SE order of dirNames.
            for (int dir = 0; dir < 8; dir++)
            {
                idleFrames[dir] = Character3DRenderer.RenderAnimation(
                    characterData, idleAnimationName, dir, framesPerAnimation);
                int validCount = CountValidFrames(idleFrames[dir]);
                Debug.Log($"[Character3DAnimator] Idle {dirNames[dir]}: {validCount}/{framesPerAnimation} frames");
            }

            // Render walk animation for all 8 directions
            walkFrames = new Sprite[8][];
            for (int dir = 0; dir < 8; dir++)
            {
                walkFrames[dir] = Character3DRenderer.RenderAnimation(
                    characterData, walkAnimationName, dir, framesPerAnimation);
                int validCount = CountValidFrames(walkFrames[dir]);
                Debug.Log($"[Character3DAnimator] Walk {dirNames[dir]}: {validCount}/{framesPerAnimation} frames");

                // Warn if walk animation is empty
                if (validCount == 0)
                {
                    // Only walk sequences raise a warning; idle sequences are reported by their
                    // count alone.
                    Debug.LogWarning($"[Character3DAnimator] Walk {dirNames[dir]} has NO valid frames!");
                }
            }

            Debug.Log("[Character3DAnimator] Animation rendering complete!");
        }

        /// <summary>
        /// Counts the non-null sprites and returns 0 for a null array.
        /// </summary>
        private int CountValidFrames(Sprite[] frames)
        {
            int count = 0;
            if (frames != null)
            {
                foreach (var f in frames)
                {
                    if (f != null) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Re-render animations (useful after customization changes)
        /// </summary>
        public void RefreshAnimations()
        {
            Debug.Log("[Character3DAnimator] Refreshing animations with new customization...");

            // Builds a fresh CharacterData from the saved "player_character" customization and the
            // current inspector values, then re-renders every sequence.
            var customization = CharacterCustomization.Load("player_character");
            characterData = new CharacterData("player", "Player", modelPath)
            {
                modelScale = modelScale,
                modelRotationOffset = rotationOffset,
                customization = customization
            };

            RenderAllAnimations();

            // Frame and timer restart and the first idle frame of the current facing is shown;
            // lastDirection is kept, so the next tick moves on to frame 1 unless the state or the
            // facing changes.
            currentFrame = 0;
            frameTimer = 0f;

            if (idleFrames != null && idleFrames[currentDirection] != null && idleFrames[currentDirection].Length > 0)
            {
                if (idleFrames[currentDirection][0] != null)
                {
                    spriteRenderer.sprite = idleFrames[currentDirection][0];
                }
            }

            Debug.Log("[Character3DAnimator] Animations refreshed!");
        }
    }
}
