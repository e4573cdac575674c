/*
 * Shows an IMGUI debug window, toggled with F2, that plays chosen animations on the player's
 * character. Opening finds the player's Animator and loads clips from Resources; clicking a listed
 * name picks the first loaded clip whose name loosely matches it and plays it through a
 * PlayableGraph bound to that Animator. Update reports the window area to WindowInputGate so world
 * clicks are blocked, and rewinds the clip when it reaches its end. The graph is destroyed when a
 * new clip starts, when the window closes and when the component is destroyed.
 */
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using NorsaVia.Player;
using NorsaVia.Character;

namespace NorsaVia.UI
{
    public class AnimationTestUI : MonoBehaviour
    {
        /// <summary>
        /// Display order of the buttons; each name is matched against clip names by substring, not
        /// exact equality.
        /// </summary>
        private static readonly string[] animationNames = new string[]
        {
            "walk_loop",
            "stand_pose",
            "wait_pose",
            "idle_wardrobe",
            "wait_shifting",
            "wait_choosy",
            "bar_pickup_plated",
            "bar_walk_plated",
            "tray_pickup",
            "tray_walk",
            "tray_serve_tall",
            "tray_serve_short",
            "sofa_sit",
            "sofa_sit_rootMotion",
            "sofa_served",
            "sofa_plated_pickup",
            "sofa_glass_pickup",
            "sofa_glass_drink_loop",
            "sofa_food_pickup",
            "sofa_food_eat_loop",
            "sofa_cup_pickup",
            "sofa_cup_drink",
            "sofa_cup_drink_idle",
            "floor_sit",
            "floor_sit_rootMotion",
            "floor_getup",
            "floor_getup_rootMotion",
            "floor_glass_pickup",
            "floor_glass_drink_loop",
            "floor_food_pickup",
            "floor_food_eat_loop",
            "floor_cup_pickup",
            "floor_cup_drink_loop",
            "tallchair_sit",
            "tallchair_cup_pickup",
            "tallchair_cup_drink_loop",
            "tallchair_food_pickup",
            "tallchair_food_eat_loop",
            "tallchairglass_drink_loop",
            "tallchair_served_happy",
            "tallchair_idle1",
            "tallchair_idle2"
        };

        private bool isOpen;
        private Vector2 scrollPosition;
        /// <summary>
        /// Empty means nothing played yet; it is set only after a matching clip is found.
        /// </summary>
        private string currentAnimation = "";
        private GUIStyle windowStyle;
        private GUIStyle buttonStyle;
        private GUIStyle buttonActiveStyle;
        private GUIStyle labelStyle;
        private GUIStyle headerStyle;
        private Texture2D bgTex;
        private Texture2D buttonTex;
        private Texture2D buttonActiveTex;

        private AnimationClip[] allClips;
        /// <summary>
        /// A default struct until the first clip plays, so IsValid guards every use.
        /// </summary>
        private PlayableGraph testGraph;
        private AnimationClipPlayable currentPlayable;
        private Animator targetAnimator;

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F2))
            {
                isOpen = !isOpen;
                // Blocks player input while the window is open and releases it on close.
                PlayerController.guiBlocksInput = isOpen;
                if (isOpen)
                {
                    // Runs on every open; if no player or Animator is found, it returns early and
                    // the previous targetAnimator and clips stay.
                    LoadAnimations();
                }
                else
                {
                    // Destroying the graph stops its output driving the Animator.
                    CleanupGraph();
                }
            }
            if (isOpen)
            {
                // Keep this OnGUI's picking region registered in the
                // shared gate so ground clicks cannot walk the player
                // through an open animation-test window.
                Rect win = new Rect(Screen.width - 260, Screen.height - 530, 240, 450);
                WindowInputGate.Report("anim-test", win, true);
                // The scroll region is inset 8 px each side and is 80 px shorter, like the list
                // height in OnGUI.
                WindowInputGate.ReportScrollable("anim-test-list",
                    new Rect(win.x + 8, win.y, win.width - 16, win.height - 80), true);
            }
            else
            {
                // Reporting false with an empty rect releases both regions while the window is
                // shut.
                WindowInputGate.Report("anim-test", Rect.zero, false);
                WindowInputGate.ReportScrollable("anim-test-list", Rect.zero, false);
            }

            if (isOpen && currentPlayable.IsValid())
            {
                AnimationClip clip = currentPlayable.GetAnimationClip();
                // Rewinds by hand once playback passes the clip length, so every clip repeats; any
                // overshoot past the end is dropped.
                if (clip != null && currentPlayable.GetTime() >= clip.length)
                {
                    currentPlayable.SetTime(0);
                }
            }
        }

        private void LoadAnimations()
        {
            PlayerController player = FindFirstObjectByType<PlayerController>();
            if (player == null) return;

            Character3DDirect renderer = player.GetComponent<Character3DDirect>();
            // A Character3DDirect is required on the player even though only the Animator is used
            // afterwards.
            if (renderer == null) return;

            // Prefers the Animator under the spawned "Character_All(Clone)" model and otherwise
            // takes any Animator under the player.
            Transform characterModel = player.transform.Find("Character_All(Clone)");
            if (characterModel == null)
            {
                targetAnimator = player.GetComponentInChildren<Animator>();
            }
            else
            {
                targetAnimator = characterModel.GetComponentInChildren<Animator>();
            }

            if (targetAnimator == null)
            {
                Debug.LogWarning("[AnimationTestUI] No animator found");
                return;
            }

            // Every clip from that resource path is loaded; PlayAnimationByName searches this
            // array.
            allClips = Resources.LoadAll<AnimationClip>("Characters/MintyKit/Character/Character_All");
            Debug.Log($"[AnimationTestUI] Loaded {allClips.Length} animation clips");
        }

        private void SetupStyles()
        {
            // Built once, and only from OnGUI, because GUI.skin can be read only during a GUI
            // call.
            if (windowStyle != null) return;

            // Each 1x1 texture is used as a solid fill colour for a style background.
            bgTex = new Texture2D(1, 1);
            bgTex.SetPixel(0, 0, new Color(0.12f, 0.10f, 0.08f, 0.95f));
            bgTex.Apply();

            buttonTex = new Texture2D(1, 1);
            buttonTex.SetPixel(0, 0, new Color(0.25f, 0.20f, 0.16f, 1f));
            buttonTex.Apply();

            buttonActiveTex = new Texture2D(1, 1);
            buttonActiveTex.SetPixel(0, 0, new Color(0.45f, 0.35f, 0.25f, 1f));
            buttonActiveTex.Apply();

            windowStyle = new GUIStyle();
            windowStyle.normal.background = bgTex;
            windowStyle.padding = new RectOffset(12, 12, 12, 12);

            buttonStyle = new GUIStyle(GUI.skin.button);
            buttonStyle.normal.background = buttonTex;
            buttonStyle.normal.textColor = new Color(0.9f, 0.85f, 0.75f);
            buttonStyle.hover.background = buttonActiveTex;
            buttonStyle.hover.textColor = Color.white;
            buttonStyle.active.background = buttonActiveTex;
            buttonStyle.fontSize = 12;
            buttonStyle.padding = new RectOffset(8, 8, 6, 6);
            buttonStyle.alignment = TextAnchor.MiddleLeft;

            // A copy of the button style that differs only in its normal background and text
            // colour, marking the playing entry.
            buttonActiveStyle = new GUIStyle(buttonStyle);
            buttonActiveStyle.normal.background = buttonActiveTex;
            buttonActiveStyle.normal.textColor = new Color(1f, 0.9f, 0.7f);

            labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.normal.textColor = new Color(0.8f, 0.75f, 0.65f);
            labelStyle.fontSize = 11;

            headerStyle = new GUIStyle(GUI.skin.label);
            headerStyle.normal.textColor = new Color(0.95f, 0.85f, 0.7f);
            headerStyle.fontSize = 14;
            headerStyle.fontStyle = FontStyle.Bold;
        }

        private void OnGUI()
        {
            if (!isOpen) return;
            SetupStyles();

            float w = 240;
            float h = 450;
            float x = Screen.width - w - 20;
            float y = 80;

            GUILayout.BeginArea(new Rect(x, y, w, h), windowStyle);
            GUILayout.Label("Animation Tester (F2)", headerStyle);
            GUILayout.Space(4);

            // EndArea runs before the early return so BeginArea and EndArea stay balanced.
            if (targetAnimator == null)
            {
                GUILayout.Label("No character found", labelStyle);
                GUILayout.EndArea();
                return;
            }

            GUILayout.Label("Playing: " + (string.IsNullOrEmpty(currentAnimation) ? "none" : currentAnimation), labelStyle);
            GUILayout.Space(8);

            // The list is 80 px shorter than the area to leave room for the header and the Playing
            // line.
            scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Height(h - 80));

            for (int i = 0; i < animationNames.Length; i++)
            {
                string name = animationNames[i];
                bool isActive = currentAnimation == name;
                GUIStyle style = isActive ? buttonActiveStyle : buttonStyle;
                string prefix = isActive ? "> " : "  ";

                if (GUILayout.Button(prefix + name, style))
                {
                    PlayAnimationByName(name);
                }
            }

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        private void PlayAnimationByName(string animName)
        {
            if (targetAnimator == null || allClips == null) return;

            AnimationClip clip = null;
            // The first clip in allClips order that contains the name, or is contained in it,
            // ignoring case, wins; for "sofa_sit", a clip named "sofa_sit_rootMotion" also matches
            // if it is loaded first.
            for (int i = 0; i < allClips.Length; i++)
            {
                AnimationClip c = allClips[i];
                if (c.name.ToLower().Contains(animName.ToLower()) || animName.ToLower().Contains(c.name.ToLower()))
                {
                    clip = c;
                    break;
                }
            }

            if (clip == null)
            {
                Debug.LogWarning("[AnimationTestUI] Animation not found: " + animName);
                return;
            }

            currentAnimation = animName;
            // Any earlier graph is destroyed before the new one is built, so only one drives the
            // Animator.
            CleanupGraph();

            testGraph = PlayableGraph.Create("AnimationTestUI");
            // GameTime follows Time.timeScale, so pausing the game also pauses the clip.
            testGraph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            var output = AnimationPlayableOutput.Create(testGraph, "Animation", targetAnimator);
            currentPlayable = AnimationClipPlayable.Create(testGraph, clip);
            output.SetSourcePlayable(currentPlayable);

            testGraph.Play();
            Debug.Log("[AnimationTestUI] Playing: " + clip.name);
        }

        private void CleanupGraph()
        {
            // The IsValid check makes repeated cleanup harmless, since a destroyed or
            // never-created graph is not valid.
            if (testGraph.IsValid())
            {
                testGraph.Destroy();
            }
        }

        private void OnDestroy()
        {
            CleanupGraph();
        }
    }
}
