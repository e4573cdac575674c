/*
 * Builds a side panel of arrow rows that step through the outfit fields of a
 * CharacterCustomization held in look, and either restyles the local avatar or feeds a caller's
 * callbacks. TogglePanel or OpenForBot loads a look and calls Show, which snapshots it as JSON in
 * baseline. Each arrow press runs that row's step and then Changed, which refreshes the labels and
 * pushes the look to the avatar or to botChanged. Done saves the look on this device and to the
 * profile, or hands the JSON to botDone; Cancel goes through DiscardGuard using the baseline
 * comparison; Close clears the mode and callbacks. Build must have found a Canvas before the panel
 * can show.
 */
using System;
using System.Collections.Generic;
using NorsaVia.Character;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The outfit picker over <see cref="CharacterCustomization"/>. It lives on the local
    /// player: it edits your look live on your avatar and saves it on this device and to your
    /// profile. The bot editor borrows it to dress a room's bot ("bot mode"), where every
    /// change is handed back instead of saved.
    /// </summary>
    public class CharacterCustomizationUI : MonoBehaviour
    {
        /// <summary>
        /// Set by OpenIfFirstVisit when no built picker exists yet, and read and cleared in Start,
        /// so a first-visit request made before the picker starts is not lost; being static, it is
        /// shared by every instance.
        /// </summary>
        private static bool openWhenReady;

        private GameObject root;
        private CanvasGroup canvasGroup;
        private TextMeshProUGUI titleLabel;
        /// <summary>
        /// One entry per row added by Row, in build order; values holds each row's value label at
        /// the same index, and Refresh relies on that pairing.
        /// </summary>
        private readonly List<(string name, Func<string> read, Action<int> step)> rows = new List<(string, Func<string>, Action<int>)>();
        private readonly List<TextMeshProUGUI> values = new List<TextMeshProUGUI>();

        private CharacterCustomization look;
        /// <summary>
        /// JSON of look as it was when the panel opened; Dirty compares the current JSON against
        /// it.
        /// </summary>
        private string baseline;
        /// <summary>
        /// Bot-mode callbacks from OpenForBot, cleared again by TogglePanel and Close.
        /// </summary>
        private Action<string> botChanged;
        private Action<string> botDone;
        private Action botCancelled;

        public bool IsOpen { get; private set; }
        /// <summary>True while the picker dresses a room's bot rather than you.</summary>
        public bool IsBotMode { get; private set; }

        /// <summary>Opens the picker for a player who has never picked a look, as soon as their
        /// avatar is there.</summary>
        public static void OpenIfFirstVisit()
        {
            // The stored 1 is written by Done in your own mode, so a player who has kept a look
            // once is left alone.
            if (PlayerPrefs.GetInt("look_chosen", 0) == 1) return;
            CharacterCustomizationUI picker = FindFirstObjectByType<CharacterCustomizationUI>();
            // Opens at once when the panel is built; otherwise, with no picker yet or no panel
            // because Build found no Canvas, the request waits in openWhenReady for Start.
            if (picker != null && picker.root != null) { if (!picker.IsOpen) picker.TogglePanel(); }
            else openWhenReady = true;
        }

        private void Start()
        {
            Build();
            if (openWhenReady)
            {
                openWhenReady = false;
                // Checked so a panel already opened by then is not toggled shut, since toggling an
                // open panel cancels it.
                if (!IsOpen) TogglePanel();
            }
        }

        private void OnDestroy()
        {
            // root is parented under the Canvas rather than this object, so it is destroyed here
            // by hand.
            if (root != null) Destroy(root);
        }

        private void Update()
        {
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) Cancel();
        }

        /// <summary>Opens the picker on your own look, or closes it (asking first when there are
        /// unsaved changes).</summary>
        public void TogglePanel()
        {
            // Toggling an open panel goes through Cancel, so unsaved changes are asked about
            // first, and in bot mode the bot's cancel callback is called.
            if (IsOpen) { Cancel(); return; }
            if (root == null) Build();
            IsBotMode = false;
            botChanged = botDone = null;
            botCancelled = null;
            // The stored look is loaded afresh on every open, so changes dropped earlier do not
            // carry over.
            look = CharacterCustomization.Load();
            Show("Your look");
        }

        /// <summary>Opens the picker on a bot's outfit: <paramref name="onChange"/> gets every change,
        /// <paramref name="onDone"/> the final outfit, <paramref name="onCancel"/> is called when it is dropped.</summary>
        public void OpenForBot(string outfitJson, Action<string> onChange, Action<string> onDone, Action onCancel)
        {
            if (root == null) Build();
            // Your own session is closed without asking; a bot session that is already open is
            // reused, its callbacks replaced by the new ones.
            if (IsOpen && !IsBotMode) Close();
            IsBotMode = true;
            botChanged = onChange;
            botDone = onDone;
            botCancelled = onCancel;
            look = Parse(outfitJson);
            Show("Bot's look");
        }

        /// <summary>Closes at once, keeping nothing and calling nobody back.</summary>
        public void CloseWithoutAsking()
        {
            Close();
        }

        private static CharacterCustomization Parse(string json)
        {
            // Null or empty JSON, a parse that throws and a null result all fall back to the
            // default outfit.
            if (string.IsNullOrEmpty(json)) return CharacterCustomization.Default();
            try { return JsonUtility.FromJson<CharacterCustomization>(json) ?? CharacterCustomization.Default(); }
            catch (Exception) { return CharacterCustomization.Default(); }
        }

        private void Show(string title)
        {
            // Show is the only place baseline is set, so Dirty measures change since this opening.
            baseline = JsonUtility.ToJson(look);
            titleLabel.text = title;
            IsOpen = true;
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // Last among the Canvas's children draws on top of the other windows.
            root.transform.SetAsLastSibling();
            Refresh();
        }

        private void Close()
        {
            IsOpen = false;
            IsBotMode = false;
            botChanged = botDone = null;
            botCancelled = null;
            // Close can run before Build has made the group, for example through
            // CloseWithoutAsking; the state above is reset either way.
            if (canvasGroup == null) return;
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// False while nothing is loaded; comparing serialized JSON catches a change to any field,
        /// and stepping a field back to its opening value clears it again.
        /// </summary>
        private bool Dirty => look != null && JsonUtility.ToJson(look) != baseline;

        /// <summary>Drops the changes: your avatar goes back to the saved look, a bot's editor is told.</summary>
        private void Cancel()
        {
            // DiscardGuard is given whether there are unsaved changes and the action that discards
            // them.
            DiscardGuard.Ask(Dirty, () =>
            {
                // The callback is copied first because Close nulls botCancelled, and called after
                // Close so the bot editor finds the picker already shut.
                if (IsBotMode) { Action cancelled = botCancelled; Close(); cancelled?.Invoke(); return; }
                Close();
                // Your avatar was restyled live while editing, so it is put back to the stored
                // look.
                ApplyToAvatar(CharacterCustomization.Load());
            });
        }

        /// <summary>Keeps the look: saved for you, handed over for a bot.</summary>
        private void Done()
        {
            string json = JsonUtility.ToJson(look);
            if (IsBotMode)
            {
                // Copied before Close nulls botDone, then called with the picker already shut.
                Action<string> done = botDone;
                Close();
                done?.Invoke(json);
                return;
            }
            // Read before Save and Close; only a real change since opening counts toward the
            // first-quest step.
            bool changed = Dirty;
            look.Save();
            PlayerPrefs.SetInt("look_chosen", 1);
            PlayerPrefs.Save();
            // The remote save has no success callback, and a failure is only logged; the local
            // save above stands either way.
            SupabaseClient.Instance?.SaveOutfit(json, null, err => Debug.LogWarning("[Outfit] Save failed: " + err));
            Close();
            if (changed) FirstQuests.Note(FirstQuests.Step.Look);
        }

        private void Changed()
        {
            Refresh();
            // Bot mode sends the whole outfit JSON after every single step; in your own mode the
            // avatar changes at once but nothing is saved until Done.
            if (IsBotMode) botChanged?.Invoke(JsonUtility.ToJson(look));
            else ApplyToAvatar(look);
        }

        private void ApplyToAvatar(CharacterCustomization c)
        {
            // The avatar is looked for on this same object; with no avatar or a null look nothing
            // is applied.
            Character3DDirect avatar = GetComponent<Character3DDirect>();
            if (avatar != null && c != null) avatar.ApplyCustomizationLive(c);
        }

        private void Refresh()
        {
            // Each row's read() goes to the label at the same index in values.
            for (int i = 0; i < rows.Count; i++) values[i].text = rows[i].read();
        }

        // ---------- building ----------

        private static string Cycle(string[] options, string current, int step)
        {
            // A null or unlisted current value counts as index 0. Adding options.Length keeps a -1
            // step from going negative: with 5 options at index 0, (0 - 1 + 5) % 5 = 4, the last
            // option.
            int i = Array.IndexOf(options, current);
            if (i < 0) i = 0;
            return options[(i + step + options.Length) % options.Length];
        }

        private static string Pretty(string id)
        {
            // Null, empty, none and None all read as None; otherwise the prefixes go and
            // underscores become spaces, so Hair_Long_Wavy reads Long Wavy. Hair_Acc_ is removed
            // before Hair_, so Hair_Acc_Bow reads Bow, not Acc Bow.
            return string.IsNullOrEmpty(id) || id == "none" || id == "None" ? "None"
                : id.Replace("Accessory_", "").Replace("Hair_Acc_", "").Replace("Hair_", "").Replace('_', ' ');
        }

        private void Build()
        {
            if (root != null) return;
            Canvas canvas = FindFirstObjectByType<Canvas>();
            // Without a Canvas nothing is built and root stays null, so a later Build tries again.
            if (canvas == null) return;
            root = new GameObject("CharacterCustomizationUI", typeof(RectTransform));
            root.transform.SetParent(canvas.transform, false);
            CafeCanvasUI.StretchFill((RectTransform)root.transform);
            canvasGroup = root.AddComponent<CanvasGroup>();
            // Built hidden; Show is what makes it visible and clickable.
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            var (panel, _, rt) = GlassKit.Panel(root.transform, "LookPanel", 320, 520);
            CafeCanvasUI.DockToSide(rt, 320, 520, false);
            var header = GlassKit.Header(panel, "Your look", Cancel);
            titleLabel = header.title;
            CafeCanvasUI.MakeDraggable(header.bar, rt, "ui_pos_look");

            var body = GlassKit.Body(panel);
            var bodyRt = body.GetComponent<RectTransform>();
            // Replaces Body's offsets with 12 px side margins, 56 px kept clear at the bottom and
            // 50 px at the top.
            bodyRt.offsetMin = new Vector2(12, 56);
            bodyRt.offsetMax = new Vector2(-12, -50);
            var (scrollGo, _, content) = GlassKit.Scroll(body.transform, "LookRows");
            CafeCanvasUI.StretchFill(scrollGo.GetComponent<RectTransform>());
            var vl = CafeCanvasUI.AddVerticalLayout(content.gameObject, 2f, 2f, 2f, 2f, 4f);
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            // The read and step lambdas use look when they run, not when they are built, so they
            // follow a look replaced by Load, Parse or Random.
            Row(content, "Top", () => Pretty(look.topStyle), s => look.topStyle = Cycle(CharacterCustomization.AllTops, look.topStyle, s));
            Row(content, "Top colour", () => Pretty(look.topColor), s => look.topColor = Cycle(CharacterCustomization.AllColors, look.topColor, s));
            Row(content, "Bottom", () => Pretty(look.bottomStyle), s => look.bottomStyle = Cycle(CharacterCustomization.AllBottoms, look.bottomStyle, s));
            Row(content, "Bottom colour", () => Pretty(look.bottomColor), s => look.bottomColor = Cycle(CharacterCustomization.AllColors, look.bottomColor, s));
            Row(content, "Apron", () => Pretty(look.apronStyle), s => look.apronStyle = Cycle(CharacterCustomization.AllAprons, look.apronStyle, s));
            Row(content, "Hair", () => Pretty(look.hairStyle), s => look.hairStyle = Cycle(CharacterCustomization.AllHairStyles, look.hairStyle, s));
            // Hair colour and skin are 1-based numbers wrapped by arithmetic: hair runs 1 to 16,
            // so +1 from 16 gives (16 - 1 + 1 + 16) % 16 + 1 = 1, and skin runs 1 to 6, so -1 from
            // 1 gives (0 - 1 + 6) % 6 + 1 = 6.
            Row(content, "Hair colour", () => look.hairColor.ToString(), s => look.hairColor = (look.hairColor - 1 + s + 16) % 16 + 1);
            Row(content, "Skin", () => look.skinTone.ToString(), s => look.skinTone = (look.skinTone - 1 + s + 6) % 6 + 1);
            Row(content, "Beard", () => Pretty(look.beardStyle), s => look.beardStyle = Cycle(CharacterCustomization.AllBeardStyles, look.beardStyle, s));
            // The eye options are listed here, and like the mouth the value is shown without
            // Pretty.
            Row(content, "Eyes", () => look.eyeStyle, s => look.eyeStyle = Cycle(new[] { "Classic", "Kawaii", "Starry", "Hearts", "Flat" }, look.eyeStyle, s));
            Row(content, "Mouth", () => look.mouthStyle, s => look.mouthStyle = Cycle(CharacterCustomization.StarterMouths, look.mouthStyle, s));
            Row(content, "Accessory", () => Pretty(look.accessory), s => look.accessory = Cycle(CharacterCustomization.AllAccessories, look.accessory, s));
            Row(content, "Holding", () => Pretty(look.heldItem), s => look.heldItem = Cycle(CharacterCustomization.AllItems, look.heldItem, s));

            var foot = GlassKit.Footer(panel, TextAnchor.MiddleRight);
            GlassKit.Btn(foot.transform, "Surprise me", () =>
            {
                // A new object replaces look while baseline stays as it was, so Done and Cancel
                // still compare against the look from opening time.
                look = CharacterCustomization.Random();
                Changed();
            }, 'c').Item1.name = "LookRandom";
            GlassKit.Btn(foot.transform, "Done", Done, 'p').Item1.name = "LookDone";
        }

        /// <summary>One picker row: its name, the current choice and arrows to step through the choices.</summary>
        private void Row(RectTransform parent, string name, Func<string> read, Action<int> step)
        {
            // Spaces are removed from the object name, so Top colour makes Look_Topcolour.
            var row = new GameObject("Look_" + name.Replace(" ", ""), typeof(RectTransform));
            row.transform.SetParent(parent, false);
            row.AddComponent<LayoutElement>().preferredHeight = 32f;
            var hl = CafeCanvasUI.AddHorizontalLayout(row, 6f, false, false);
            hl.childAlignment = TextAnchor.MiddleLeft;
            hl.childControlWidth = true;
            hl.childControlHeight = true;
            var label = GlassKit.Label(row.transform, name, 12.5f, GlassKit.Muted, GlassKit.Weight.SemiBold);
            label.gameObject.AddComponent<LayoutElement>().preferredWidth = 96f;
            // Each arrow steps its field by one and then runs Changed to refresh the labels and
            // apply the look.
            GlassKit.Btn(row.transform, "‹", () => { step(-1); Changed(); }, 'c', null, 28f).Item1.name = "Prev";
            var value = GlassKit.Label(row.transform, "", 13f, GlassKit.Text);
            value.name = "Value";
            value.alignment = TextAlignmentOptions.Center;
            value.textWrappingMode = TextWrappingModes.NoWrap;
            value.overflowMode = TextOverflowModes.Ellipsis;
            value.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            GlassKit.Btn(row.transform, "›", () => { step(1); Changed(); }, 'c', null, 28f).Item1.name = "Next";
            // rows and values grow together, which keeps the index pairing Refresh uses.
            rows.Add((name, read, step));
            values.Add(value);
        }
    }
}
