/*
 * Builds and refreshes a radio station picker panel that reads and writes the room's shared
 * jukebox state. The first call to Toggle creates the panel beside the bean shop UI. Later calls
 * only show or hide it. Build lays out the fixed frame once, and Rebuild recreates the station
 * rows from RadioCatalog. While the panel is visible, Update checks the on-air pid and the
 * ownership flag every frame and rebuilds when either changes. It skips this during a short hold
 * after Tune or TurnOff so the pending change is not repainted with the old state.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using NorsaVia.Audio;

namespace NorsaVia.UI
{
    /// <summary>
    /// Internet radio picker. Every visitor hears the station the owner picked,
    /// because the station rides the room's shared playlist.
    /// </summary>
    public class RadioUI : MonoBehaviour
    {
        /// <summary>
        /// The single panel instance Toggle works on; it stays null until a Toggle call finds a
        /// BeanShopUI to sit beside.
        /// </summary>
        static RadioUI instance;

        GameObject panelGo;
        RectTransform listRt;
        TextMeshProUGUI nowLabel;
        TextMeshProUGUI hintLabel;

        /// <summary>
        /// The on-air pid joined with the owner flag as text, as last drawn by Rebuild. A null pid
        /// joins as empty, so "off, not owner" reads "False".
        /// </summary>
        string shownSignature;

        /// <summary>The station pid that should be playing right now, or null while a different kind of music (or nothing) is on.</summary>
        static string OnAir()
        {
            // Null comes back when there is no manager, nothing is playing, the index falls
            // outside the playlist, or the current entry is not a radio pid.
            JukeboxState st = JukeboxManager.Instance != null ? JukeboxManager.Instance.State : null;
            if (st == null || !st.playing || st.playlist == null
                || st.current_index < 0 || st.current_index >= st.playlist.Length)
                return null;
            string pid = st.playlist[st.current_index];
            return RadioCatalog.IsRadio(pid) ? pid : null;
        }

        static bool IsOwner()
        {
            // This searches the scene on every call, and Update calls it each frame while the
            // panel is open.
            GameManager gm = Object.FindFirstObjectByType<GameManager>();
            return gm != null && gm.IsCurrentRoomOwner();
        }

        public static void Toggle()
        {
            // The first successful call builds the panel and leaves it visible without toggling.
            // With no BeanShopUI in the scene nothing is created, and the next call tries again.
            if (instance == null)
            {
                BeanShopUI shop = Object.FindFirstObjectByType<BeanShopUI>();
                if (shop == null) return;
                GameObject go = new GameObject("RadioUI", typeof(RectTransform));
                // The panel is parented next to the shop so it lives on the same canvas layer.
                go.transform.SetParent(shop.transform.parent, false);
                CafeCanvasUI.StretchFill(go.GetComponent<RectTransform>());
                instance = go.AddComponent<RadioUI>();
                instance.Build();
                return;
            }
            instance.panelGo.SetActive(!instance.panelGo.activeSelf);
            if (instance.panelGo.activeSelf)
            {
                // Moving to the last sibling draws the panel over its siblings. Rebuild catches
                // changes made while it was hidden, since Update ignores a hidden panel.
                instance.transform.SetAsLastSibling();
                instance.Rebuild();
            }
        }

        void Update()
        {
            // Escape only hides the panel; the instance is kept for the next Toggle.
            if (panelGo == null || !panelGo.activeSelf) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { panelGo.SetActive(false); return; }
            // Refresh when the listening state changes underneath us.
            if (Time.unscaledTime <= holdUntil) return;
            // The signature is built the same way as in Rebuild, so an unchanged state compares
            // equal and skips the rebuild.
            string sig = OnAir() + IsOwner();
            if (sig != shownSignature) Rebuild();
        }

        /// <summary>
        /// Unscaled time until which Update will not rebuild. Tune sets it 3 s ahead and TurnOff 2
        /// s ahead, so their interim label is not overwritten before the jukebox state updates.
        /// </summary>
        float holdUntil;

        void Build()
        {
            // The height grows 46 per station. With 4 stations it is 84 + 184 + 44 + 46 = 358.
            float h = 84f + RadioCatalog.All.Count * 46f + 44f + 46f;
            var (root, _, rt) = GlassKit.Panel(transform, "RadioPanel", 320f, h, 44f, 0.5f);
            panelGo = root;
            // With anchor and pivot at the top-right corner, the position places the panel inset
            // from the right edge and 68 below the top.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-CafeCanvasUI.RightEdgeInset, -68f);
            // The header is the drag handle that moves the whole panel.
            CafeCanvasUI.MakeDraggable(GlassKit.Header(root, "Radio", () => panelGo.SetActive(false)).Item1, rt, "ui_pos_radio");

            RectTransform bodyRt = KitMain.Rect(root.transform, "Body");
            KitMain.PinBand(bodyRt, 52f, 12f, 16f, 16f);
            var v = CafeCanvasUI.AddVerticalLayout(bodyRt.gameObject, 0f, 0f, 0f, 0f, 6f);
            v.childControlHeight = true;
            v.childForceExpandHeight = false;

            nowLabel = GlassKit.Label(bodyRt, "", 13f, GlassKit.Text, GlassKit.Weight.SemiBold);
            nowLabel.alignment = TextAlignmentOptions.MidlineLeft;
            nowLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;

            listRt = KitMain.Rect(bodyRt, "Stations");
            var vl = CafeCanvasUI.AddVerticalLayout(listRt.gameObject, 0f, 0f, 0f, 0f, 6f);
            vl.childControlHeight = true;
            vl.childForceExpandHeight = false;

            hintLabel = GlassKit.Label(bodyRt, "", 11.5f, GlassKit.Muted);
            hintLabel.textWrappingMode = TextWrappingModes.Normal;
            hintLabel.alignment = TextAlignmentOptions.TopLeft;

            // Build ends with Rebuild so the panel shows its rows when first opened.
            Rebuild();
        }

        void Rebuild()
        {
            // DestroyImmediate removes each row at once, so the new rows are not laid out
            // alongside the old ones. Walking backwards keeps the indices valid as childCount
            // shrinks.
            for (int i = listRt.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(listRt.GetChild(i).gameObject);

            string onAir = OnAir();
            bool owner = IsOwner();
            RadioCatalog.Station playing = RadioCatalog.Get(onAir);
            // The label falls back to the off text whenever no catalog station matches the on-air
            // pid.
            nowLabel.text = playing != null ? "On air: " + playing.name : "The radio is off";

            foreach (RadioCatalog.Station st in RadioCatalog.All)
            {
                // The station's full radio pid.
                string pid = "radio:" + st.id;
                // A row counts as playing only when the jukebox's current entry equals "radio:"
                // plus this station's id exactly.
                bool isPlaying = pid == onAir;

                RectTransform row = KitMain.Rect(listRt, "Row_" + st.id);
                CafeCanvasUI.AddHorizontalLayout(row.gameObject, 8f, false, true);
                row.gameObject.AddComponent<LayoutElement>().preferredHeight = 40f;

                // Station name above its genre, each kept to a single line.
                RectTransform txt = KitMain.Rect(row, "Text");
                var tv = CafeCanvasUI.AddVerticalLayout(txt.gameObject, 0f, 0f, 2f, 2f, 0f);
                tv.childControlHeight = true;
                tv.childForceExpandHeight = false;
                txt.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

                TextMeshProUGUI nameLabel = GlassKit.Label(txt, st.name, 13f, isPlaying ? GlassKit.Amber : GlassKit.Text, GlassKit.Weight.Bold);
                nameLabel.textWrappingMode = TextWrappingModes.NoWrap;
                TextMeshProUGUI genreLabel = GlassKit.Label(txt, st.genre, 11.5f, GlassKit.Muted);
                genreLabel.textWrappingMode = TextWrappingModes.NoWrap;
                genreLabel.overflowMode = TextOverflowModes.Ellipsis;

                if (owner)
                {
                    // Owners get an Off button on the playing row and Play on every other row;
                    // other visitors get no buttons.
                    GameObject b = isPlaying
                        ? GlassKit.Btn(row, "Off", TurnOff, 'p', null, height: 30f).go
                        : GlassKit.Btn(row, "Play", () => Tune(pid), 'c', null, height: 30f).go;
                    b.AddComponent<LayoutElement>().preferredWidth = 56f;
                }
            }

            hintLabel.text = owner
                ? "Live internet radio. Everyone in the room hears the station you pick. It replaces the records on the record player while it is on."
                : "Live internet radio. The room owner picks the station.";

            // Recording what was drawn lets Update detect a change later.
            shownSignature = onAir + owner;
        }

        void Tune(string playlistId)
        {
            JukeboxManager jb = JukeboxManager.Instance;
            if (jb == null) return;
            // The 3 s hold keeps "Tuning in..." on screen while the playlist change travels.
            holdUntil = Time.unscaledTime + 3f;
            nowLabel.text = "Tuning in...";
            // A radio station is a playlist of one.
            jb.SetPlaylist(new[] { playlistId }, ok =>
            {
                // Playback starts only after SetPlaylist reports success; otherwise the label
                // shows the failure.
                if (ok) jb.Play(0);
                else nowLabel.text = "Could not switch the radio on";
            });
        }

        void TurnOff()
        {
            JukeboxManager jb = JukeboxManager.Instance;
            if (jb == null) return;
            // The label is set to off straight away, without waiting for the SetPlaylist result.
            holdUntil = Time.unscaledTime + 2f;
            // An empty playlist turns the radio off.
            jb.SetPlaylist(new string[0], _ => { });
            nowLabel.text = "The radio is off";
        }
    }
}
