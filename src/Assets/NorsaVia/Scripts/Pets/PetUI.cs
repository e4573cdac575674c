using NorsaVia.Player;
using NorsaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.Pets
{
    /// <summary>
    /// One panel for every pet you own. Choose which one to dress or set loose,
    /// rename it, pick its look, give it a room of its own, and choose whether it
    /// waits there or runs back to you.
    /// </summary>
    public class PetUI : MonoBehaviour
    {
        private static PetUI instance;

        public static void Open(string kind)
        {
            // A kind id that already matches the selected pet's kind keeps that pet.
            bool sameKind = kind == PetState.KindOfId(kind) && PetState.KindOfId(PetState.Kind) == kind;
            // A null or unowned kind, or a kind id the selected pet already has, leaves the
            // selection as it is and just opens the panel.
            if (kind != null && PetState.Owns(kind) && !sameKind)
            {
                PetState.SetKind(kind);
            }
            Open();
        }

        public static void Open()
        {
            // The guest check runs before anything is built, so a blocked guest never creates the
            // panel.
            if (GuestGate.Block("keep a pet"))
            {
                return;
            }
            if (!PetState.Owned)
            {
                return;
            }
            if (instance == null)
            {
                // Built beside the bean shop, under the same parent.
                BeanShopUI host = FindFirstObjectByType<BeanShopUI>();
                // Without a bean shop there is no parent to build under, so nothing opens and
                // instance stays null; the next call tries again.
                if (host == null)
                {
                    return;
                }
                GameObject go = new GameObject("PetUI", typeof(RectTransform));
                // Passing false keeps local values, so StretchFill sizes it against the new
                // parent.
                go.transform.SetParent(host.transform.parent, false);
                CafeCanvasUI.StretchFill(go.GetComponent<RectTransform>());
                instance = go.AddComponent<PetUI>();
                instance.Build();
            }
            instance.panelGo.SetActive(true);
            // Last sibling draws on top of the other panels under the same parent.
            instance.transform.SetAsLastSibling();
            instance.Refresh();
        }

        static Vector3 PlayerPos()
        {
            PlayerController pc = FindFirstObjectByType<PlayerController>();
            // With no player in the scene, pets are let out or placed at the world origin.
            return pc != null ? pc.transform.position : Vector3.zero;
        }

        // Height of the panel; it grows by one row for every three kinds past the
        // first three.
        const float PanelH = 480f;
        const float PetRowH = 36f;

        private readonly System.Collections.Generic.List<(string id, GameObject go, TextMeshProUGUI label)> kindButtons
            = new System.Collections.Generic.List<(string, GameObject, TextMeshProUGUI)>();
        private readonly System.Collections.Generic.List<(string id, TextMeshProUGUI label)> colourButtons
            = new System.Collections.Generic.List<(string, TextMeshProUGUI)>();
        private GameObject panelGo;
        private TMP_InputField nameField;
        private TextMeshProUGUI outLabel, modeLabel, stayLabel;
        private RectTransform kindRow, panelRt;
        private LayoutElement kindRowLe;
        private string builtIds;

        void Update()
        {
            if (panelGo != null && panelGo.activeSelf && Input.GetKeyDown(KeyCode.Escape))
            {
                panelGo.SetActive(false);
            }
        }

        void Build()
        {
            // The same frame as the other shop panels. Right edge inset so a panel
            // opened beside it never slides under the corner.
            var (panel, _, panelRect) = GlassKit.Panel(transform, "PetPanel", 320f, PanelH, 44f);
            panelGo = panel;
            panelRt = panelRect;
            // Anchored and pivoted at the top right, so extra height added in Refresh extends the
            // panel downward.
            panelRect.anchorMin = panelRect.anchorMax = new Vector2(1f, 1f);
            panelRect.pivot = new Vector2(1f, 1f);
            panelRect.anchoredPosition = new Vector2(-CafeCanvasUI.RightEdgeInset, -68f);
            var hdr = GlassKit.Header(panel, "Your pets", () => panelGo.SetActive(false)).Item1;
            CafeCanvasUI.MakeDraggable(hdr, panelRect, "ui_pos_pet");

            RectTransform body = KitMain.Rect(panel.transform, "Body");
            KitMain.PinBand(body, 52f, 12f, 16f, 16f);
            VerticalLayoutGroup lay = CafeCanvasUI.AddVerticalLayout(body.gameObject, 0, 0, 0, 0, 6f);
            lay.childControlHeight = true;
            lay.childForceExpandHeight = false;
            // Which kind: a grid, three to a line.
            kindRow = KitMain.Rect(body, "Kinds");
            var kindGrid = kindRow.gameObject.AddComponent<GridLayoutGroup>();
            kindGrid.cellSize = new Vector2(92, 32);
            kindGrid.spacing = new Vector2(4, 4);
            kindGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            kindGrid.constraintCount = 3;
            kindRowLe = kindRow.gameObject.AddComponent<LayoutElement>();
            kindRowLe.preferredHeight = 32f;
            outLabel = GlassKit.Btn(body, "", ToggleOut, 'p', null, PetRowH, true).Item3;
            modeLabel = GlassKit.Btn(body, "", ToggleMode, 'c', null, 34f, true).Item3;
            // Ask it to wait in this room, also while away.
            stayLabel = GlassKit.Btn(body, "", ToggleStay, 'c', null, 34f, true).Item3;
            GlassKit.Spacer(body, 4f);
            GlassKit.CapsLabel(body, "Name", 11f);
            nameField = GlassKit.KitInput(body, "Buddy", 16, 40f).Item2;
            // The name is saved for whichever kind is selected when editing ends.
            nameField.onEndEdit.AddListener(v => PetState.SetName(PetState.Kind, v));
            GlassKit.Spacer(body, 4f);
            GlassKit.CapsLabel(body, "Colour", 11f);
            // The colour block is two rows tall.
            RectTransform colours = KitMain.Rect(body, "Colours");
            var colourGrid = colours.gameObject.AddComponent<GridLayoutGroup>();
            colourGrid.cellSize = new Vector2(92, 32);
            colourGrid.spacing = new Vector2(4, 4);
            colourGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            colourGrid.constraintCount = 3;
            colours.gameObject.AddComponent<LayoutElement>().preferredHeight = 72f;
            for (int i = 0; i < 6; i++)
            {
                // The lambda captures idx, not i, because a for loop shares one i across
                // iterations and every button would see 6.
                int idx = i;
                // The text starts empty; Refresh fills in each slot for the
                // selected kind.
                var (_, _, lbl) = GlassKit.Btn(colours, "", () =>
                {
                    string[] cs = PetState.ColoursOf(PetState.KindOfId(PetState.Kind));
                    // Kinds with fewer than six colours leave the spare slots blank, and clicking
                    // one does nothing.
                    if (idx < cs.Length) { PetState.SetColour(PetState.Kind, cs[idx]); Refresh(); }
                }, 'c', null, 32f, false);
                colourButtons.Add((i.ToString(), lbl));
            }
        }

        void ToggleOut()
        {
            string k = PetState.Kind;
            // A pet living in a room counts as out here, so this button also calls it back.
            if (PetState.IsOut(k) || PetState.Stays(k)) PetState.PickUp(k);
            else PetState.LetOut(k, PlayerPos());
            Refresh();
        }

        void ToggleMode()
        {
            // A pet that lives in a room cannot follow, so the button does nothing.
            string k = PetState.Kind;
            if (PetState.Stays(k)) { return; }
            PetState.SetFollow(k, !PetState.Follows(k), PlayerPos());
            Refresh();
        }

        void ToggleStay()
        {
            string k = PetState.Kind;
            if (PetState.Stays(k)) PetState.PickUp(k);
            else
            {
                // The player is told why this place cannot be the pet's room.
                string reason = PetState.StayHere(k, PlayerPos());
                if (reason != null)
                {
                    var toast = FindFirstObjectByType<ToastNotificationUI>();
                    // With no toast panel the refusal is silent, but Refresh still runs.
                    if (toast != null) toast.ShowToast("!", "Cannot stay here", reason, new Color(0.95f, 0.45f, 0.40f));
                }
            }
            Refresh();
        }

        private void Refresh()
        {
            bool stays = PetState.Stays(PetState.Kind);
            outLabel.text = stays ? "Call " + PetState.Name + " back"
                : PetState.Out ? "Pick " + PetState.Name + " up" : "Let " + PetState.Name + " out";
            // Out, it follows or explores; put away, the button says what it will
            // do when out; in a room it lives there.
            modeLabel.text = PetState.Following ? "Follows you. Click: explore here" : "Explores here. Click: follow me";
            if (!PetState.Out)
            {
                modeLabel.text = PetState.Following ? "When out: follows you" : "When out: explores";
            }
            if (stays)
            {
                modeLabel.text = "Lives in " + PetState.StayRoomName(PetState.Kind);
            }
            stayLabel.text = stays ? "Stays there while you are away"
                : "Stay in this room (also while I am away)";
            // Skipped while the field has focus so typing is not overwritten.
            if (!nameField.isFocused) nameField.text = PetState.Name;
            // Colours of the selected kind; the one in use wears the amber.
            string[] cs = PetState.ColoursOf(PetState.KindOfId(PetState.Kind));
            for (int i = 0; i < colourButtons.Count; i++)
            {
                var sw = colourButtons[i];
                sw.label.text = i < cs.Length ? PetState.Label(cs[i]) : "";
                sw.label.color = i < cs.Length && cs[i] == PetState.Colour
                    ? GlassKit.Amber : GlassKit.Text;
            }
            // Only owned kinds appear. A new kind appears here as soon as it is
            // bought; the buttons are rebuilt only when the list changes.
            var ids = PetState.Ids();
            // The signature is order sensitive: the same ids in a new order also rebuild the
            // buttons.
            string sig = string.Join(",", ids);
            if (sig != builtIds)
            {
                builtIds = sig;
                foreach (var b in kindButtons)
                    if (b.go != null) Destroy(b.go);
                kindButtons.Clear();
                foreach (var id in ids)
                {
                    string k = id;
                    var (go, _, lbl) = GlassKit.Btn(kindRow, "", () =>
                    {
                        PetState.SetKind(k);
                        Refresh();
                    }, 'c', null, 32f, false);
                    // Names are clipped with an ellipsis rather than wrapped, to fit the 92-wide
                    // cell.
                    lbl.textWrappingMode = TextWrappingModes.NoWrap;
                    lbl.overflowMode = TextOverflowModes.Ellipsis;
                    kindButtons.Add((k, go, lbl));
                }
                // Left to right, wrapping every three, so the panel grows downward.
                int lines = (ids.Count + 2) / 3;
                // Each line is a 32 cell plus 4 spacing, less the spacing after the last line; 7
                // kinds give 3 * 36 - 4 = 104.
                kindRowLe.preferredHeight = Mathf.Max(32f, lines * PetRowH - 4f);
                // Lines past the first add one row each; 7 kinds give 480 + 2 * 36 = 552.
                panelRt.sizeDelta = new Vector2(panelRt.sizeDelta.x, PanelH + Mathf.Max(0, lines - 1) * PetRowH);
            }
            // Each pet wears its own name. Selected wears the amber, others dim.
            foreach (var b in kindButtons)
            {
                b.label.text = PetState.NameOf(b.id);
                b.label.color = b.id == PetState.Kind ? GlassKit.Amber : GlassKit.Text;
            }
            // The selector is hidden when only one is owned: there is nothing to
            // choose between.
            kindRow.gameObject.SetActive(ids.Count > 1);
        }
    }
}
