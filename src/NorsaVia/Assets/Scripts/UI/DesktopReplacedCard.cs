/*
 * Shows a full-screen pause card when the realtime room reports that this session has been taken
 * over elsewhere. A persistent object is created after the first scene loads, and its component
 * listens for RealtimeRoom.OnReplaced. Show and Hide switch a shared set of global flags: time
 * scale, audio pause and the static input block on PlayerController. OnGUI draws the card only
 * while it is shown, and its two buttons either resume here or quit.
 */
using UnityEngine;
using NorsaVia.Network;
using NorsaVia.Player;
using NorsaVia.Platform;

namespace NorsaVia.UI
{
    /// <summary>
    /// When someone else opens this world, the server tells your game
    /// ("you are being replaced") and you see this card while the game is paused.
    /// You can click "Play here instead" or quit.
    /// The card is plain screen drawing. The game pauses itself and blocks
    /// player input while the card is up.
    /// </summary>
    public class DesktopReplacedCard : MonoBehaviour
    {
        /// <summary>
        /// Only Show and Hide change this flag, and OnGUI does nothing while it is false.
        /// </summary>
        bool shown;
        GUIStyle title, body, button;
        Texture2D bg, card, amber;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            var go = new GameObject("DesktopReplacedCard");
            // The object outlives scene loads, so the event subscription stays active for the
            // whole run.
            DontDestroyOnLoad(go);
            go.AddComponent<DesktopReplacedCard>();
        }

        void OnEnable() { RealtimeRoom.OnReplaced += Show; }
        /// <summary>
        /// Unsubscribing keeps the static event from calling a disabled or destroyed component.
        /// </summary>
        void OnDisable() { RealtimeRoom.OnReplaced -= Show; }

        void Show()
        {
            shown = true;
            Time.timeScale = 0f;            // stop everything in the world
            AudioListener.pause = true;     // stop the sound too
            PlayerController.guiBlocksInput = true;
        }

        void Hide()
        {
            shown = false;
            // This undoes Show and always sets the time scale back to 1, whatever it was before.
            Time.timeScale = 1f;
            AudioListener.pause = false;
            PlayerController.guiBlocksInput = false;
        }

        static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            // The texture stays out of the hierarchy and scene saves and is not unloaded with a
            // scene.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        void OnGUI()
        {
            if (!shown) return;
            // A lower depth draws above other OnGUI layers.
            GUI.depth = -2000;
            // The flag is set again on every frame in case other UI clears it.
            PlayerController.guiBlocksInput = true;

            // For example, a height of 1080 gives 1.5, 480 gives 0.667 which is clamped to 0.8,
            // and 2160 gives 3 which is clamped to 2.2.
            float s = Mathf.Clamp(Screen.height / 720f, 0.8f, 2.2f);
            // All three textures are built together on the first shown frame, so checking bg alone
            // stands for all of them.
            if (bg == null)
            {
                bg = Solid(DesktopPlatform.Ui(8, 12, 30, 255));
                card = Solid(DesktopPlatform.Ui(22, 30, 62, 245));
                amber = Solid(DesktopPlatform.Ui(240, 162, 82, 255));
            }

            title = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(22 * s), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            title.normal.textColor = DesktopPlatform.Ui(241, 243, 250, 255);
            body = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(14 * s), alignment = TextAnchor.UpperCenter, wordWrap = true };
            body.normal.textColor = DesktopPlatform.Ui(180, 186, 210, 255);
            button = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(15 * s), fontStyle = FontStyle.Bold };
            foreach (var st in new[] { button.normal, button.hover, button.active, button.focused })
            { st.background = amber; st.textColor = DesktopPlatform.Ui(29, 20, 8, 255); }

            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), bg);

            // At 1920x1080 with s = 1.5: w = min(1888, 660) = 660, h = 375, x = 630, y = 352.5.
            float w = Mathf.Min(Screen.width - 32f, 440f * s), h = 250f * s;
            float x = (Screen.width - w) / 2f, y = (Screen.height - h) / 2f;
            GUI.DrawTexture(new Rect(x, y, w, h), card);

            float pad = 28f * s;
            GUI.Label(new Rect(x + pad, y + pad, w - pad * 2, 64 * s), "NorsaVia is open somewhere else", title);
            GUI.Label(new Rect(x + pad, y + pad + 72 * s, w - pad * 2, 48 * s),
                "You opened the cafe in another window or on another device. You can keep playing there.", body);

            // The two buttons split the inner width around a 12*s gap, so the example gives bw =
            // (660 - 84 - 18) / 2 = 279.
            float bw = (w - pad * 2 - 12 * s) / 2f, bh = 42 * s, by = y + h - pad - bh;
            if (GUI.Button(new Rect(x + pad, by, bw, bh), "Play here instead", button))
            {
                // Hide runs first, so play and input resume even when RealtimeRoom.Instance is
                // null.
                Hide();
                RealtimeRoom.Instance?.PlayHereInstead();
            }
            if (GUI.Button(new Rect(x + pad + bw + 12 * s, by, bw, bh), "Quit", button))
                Application.Quit();
        }
    }
}
