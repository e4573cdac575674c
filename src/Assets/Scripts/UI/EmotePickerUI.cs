/*
 * Builds a hidden panel on this object's own RectTransform with two button grids: the
 * CharacterActs entries that are not hidden, and the emotes of EmoteSystem. Start builds it and
 * registers it with UIMenuManager under one id, and Open closes the other menus before showing it.
 * An act button performs the act through CharacterActs.PerformLocal; an emote button shows the
 * emote on the local player and sends it to the room as a chat line. Both close the panel
 * afterwards.
 */
using NorsaVia.Character;
using NorsaVia.Network;
using NorsaVia.Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The emote picker: every action the avatar can act out (wave, cheer, dances…) and the
    /// emote shortcuts of <see cref="EmoteSystem"/>, shown over your head and to the room.
    /// </summary>
    public class EmotePickerUI : MonoBehaviour
    {
        /// <summary>
        /// The same id registers this menu and is passed to CloseOthers when it opens.
        /// </summary>
        private const string MenuId = "emotes";

        private bool isOpen;
        private CanvasGroup canvasGroup;
        private RectTransform panelRt;

        public bool IsOpen => isOpen;

        private void Start()
        {
            BuildUI();
            // The open check is a lambda, so the manager reads isOpen as it is at that moment
            // rather than at registration.
            UIMenuManager.Register(MenuId, () => isOpen, Close, panelRt);
        }

        private void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        public void Toggle()
        {
            if (isOpen) Close();
            else Open();
        }

        public void Open()
        {
            // Builds on demand when Open is called before Start has run.
            if (canvasGroup == null) BuildUI();
            UIMenuManager.CloseOthers(MenuId);
            isOpen = true;
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // The whole object, not only the panel, moves to last among its siblings so it draws
            // above them.
            transform.SetAsLastSibling();
        }

        public void Close()
        {
            isOpen = false;
            // Close can run before the group exists; isOpen is cleared either way.
            if (canvasGroup == null) return;
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        /// <summary>Acts one action out on your avatar, for everyone in the room.</summary>
        private void Act(string id)
        {
            CharacterActs.PerformLocal(id);
            Close();
        }

        /// <summary>Shows an emote over your head and sends it to the room.</summary>
        private void Emote(string emote)
        {
            PlayerController player = FindFirstObjectByType<PlayerController>();
            if (player == null) return;
            EmoteSystem emotes = player.GetComponent<EmoteSystem>();
            // A player without an EmoteSystem gets one added on the first emote.
            if (emotes == null) emotes = player.gameObject.AddComponent<EmoteSystem>();
            emotes.ShowEmote(emote);
            // The room gets a chat line prefixed [emote] at the player's position; with no
            // MultiplayerManager the emote is shown locally only.
            FindFirstObjectByType<MultiplayerManager>()?.SendChatMessage("[emote]" + emote, player.CurrentPosition);
            Close();
        }

        private void BuildUI()
        {
            // Runs once: Start and Open both call it, and the group marks it as done.
            if (canvasGroup != null) return;
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            var (panel, _, rt) = GlassKit.Panel(transform, "EmotePanel", 320, 400);
            panelRt = rt;
            CafeCanvasUI.DockToSide(rt, 320, 400, false);
            CafeCanvasUI.MakeDraggable(GlassKit.Header(panel, "Actions & emotes", Close).Item1, panelRt, "ui_pos_emotes");

            var body = GlassKit.Body(panel);
            var bodyRt = body.GetComponent<RectTransform>();
            bodyRt.offsetMin = new Vector2(10, 10);
            bodyRt.offsetMax = new Vector2(-10, -50);
            var (scrollGo, _, content) = GlassKit.Scroll(body.transform, "EmoteList");
            CafeCanvasUI.StretchFill(scrollGo.GetComponent<RectTransform>());
            var vl = CafeCanvasUI.AddVerticalLayout(content.gameObject, 4f, 4f, 4f, 4f, 6f);
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            GlassKit.SecLabel(content, "Actions", 10f, 4f);
            var acts = MakeGrid(content, "Acts", 94f);
            int actCount = 0;
            foreach (CharacterActs.Act act in CharacterActs.All)
            {
                // Hidden acts get no button and are not counted, so the grid height covers only
                // the shown cells.
                if (act.hidden) continue;
                string id = act.id;
                // Captures this act's id for its own button's click.
                Cell(acts, "Act_" + id, act.label, () => Act(id));
                actCount++;
            }
            Size(acts, actCount, 3, 94f);

            GlassKit.SecLabel(content, "Emotes", 10f, 4f);
            var emotes = MakeGrid(content, "Emotes", 52f);
            foreach (string e in EmoteSystem.Emotes)
            {
                string emote = e;
                Cell(emotes, "Emote_" + emote, emote, () => Emote(emote));
            }
            // Emotes sit five to a row in 52 px cells, against three 94 px acts a row.
            Size(emotes, EmoteSystem.Emotes.Length, 5, 52f);
        }

        private static RectTransform MakeGrid(RectTransform parent, string name, float cellWidth)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var grid = go.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(cellWidth, 30f);
            grid.spacing = new Vector2(4f, 4f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            return (RectTransform)go.transform;
        }

        private static void Size(RectTransform grid, int count, int columns, float cellWidth)
        {
            var g = grid.GetComponent<GridLayoutGroup>();
            g.constraintCount = columns;
            // Rounds up: 7 acts in 3 columns give (7 + 2) / 3 = 3 rows, so a height of 3 * 30 + 2
            // * 4 = 98 px.
            int rows = (count + columns - 1) / columns;
            grid.gameObject.AddComponent<LayoutElement>().preferredHeight = rows * 30f + (rows - 1) * 4f;
        }

        private static void Cell(RectTransform grid, string name, string label, System.Action click)
        {
            var (go, _, text) = GlassKit.SecondaryButton(grid, label, () => click());
            go.name = name;
            // With rich text off, a label holding tag-like characters shows as typed.
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
        }
    }
}
