/*
 * Answers named test hooks by finding scene UI components or calling static test helpers, and
 * returns every answer as a hand-built JSON string. TryHandle matches the hook name. When the
 * component a hook needs is absent it still returns true, with an error object. It returns false
 * only for a null name or an unrecognized one. The roomtexts hooks share the static lastRead
 * field: "roomtexts:read" clears it and passes callbacks to GetRoomFull that fill it in, and
 * "roomtexts:status" reports it, so a test can poll until "stored" is no longer null. TopRight,
 * Dump and the public RectJson, TextJson and DumpTexts helpers all turn rectangles into JSON
 * through PhoneLayout.ScreenRect and AppendRect, using invariant-culture numbers with at most one
 * decimal.
 */
using System.Globalization;
using System.Text;
using NorsaVia.Network;
using NorsaVia.Room;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// Answers the end-to-end test hooks for the phone layout and the windows
    /// around it. Each hook returns a small JSON string.
    public static class PhoneTestHooks
    {
        /// <summary>
        /// Returns true when the name is a known hook or a "phone:dump:" name, with result set;
        /// returns false and leaves result null for anything else, so the caller can try other
        /// handlers.
        /// </summary>
        public static bool TryHandle(string name, string value, out string result)
        {
            result = null;
            if (name == null) return false;
            // A null value becomes empty so the parsing and Substring calls below never see null.
            value ??= "";
            switch (name)
            {
                case "phone:roombar":
                {
                    var ui = Object.FindFirstObjectByType<RoomInfoUI>();
                    result = ui != null ? ui.DescribeForTest() : "{\"error\":\"no room bar\"}";
                    return true;
                }
                case "roommenu":
                {
                    var ui = Object.FindFirstObjectByType<RoomInfoUI>();
                    result = ui != null ? ui.MenuForTest(value) : "{\"error\":\"no room bar\"}";
                    return true;
                }
                case "roomrail":
                {
                    var ui = Object.FindFirstObjectByType<RoomMenuUI>();
                    result = ui != null ? ui.DescribeForTest() : "{\"error\":\"no room rail\"}";
                    return true;
                }
                case "roomrail:press":
                {
                    var ui = Object.FindFirstObjectByType<RoomMenuUI>();
                    // The answer is false both when no rail exists and when PressForTest rejects
                    // the value, so a test cannot tell those two cases apart from this answer
                    // alone.
                    result = ui != null && ui.PressForTest(value)
                        ? "{\"pressed\":true}"
                        : "{\"pressed\":false}";
                    return true;
                }
                case "roomrail:phone":
                {
                    var ui = Object.FindFirstObjectByType<RoomMenuUI>();
                    // Applies the phone list change and then describes the rail, so one call
                    // returns the resulting state.
                    ui?.PhoneListForTest(value);
                    result = ui != null ? ui.DescribeForTest() : "{\"error\":\"no room rail\"}";
                    return true;
                }
                case "roomsettings:rail":
                {
                    var ui = Object.FindFirstObjectByType<RoomMenuUI>();
                    // Nested conditional: with no rail the answer is an error, otherwise it
                    // reports whether the "roomsettings" entry is shown.
                    result = ui != null
                        ? ui.EntryShown("roomsettings") ? "{\"shown\":true}" : "{\"shown\":false}"
                        : "{\"error\":\"no room rail\"}";
                    return true;
                }
                case "phone:topright":
                    result = TopRight();
                    return true;
                case "phone:rooms":
                {
                    var ui = Object.FindFirstObjectByType<NavigatorUI>();
                    result = ui != null ? ui.DescribeRowsForTest() : "{\"error\":\"no navigator\"}";
                    return true;
                }
                case "guide:state":
                    result = TipsPanel.DescribeForTest();
                    return true;
                case "guide:slow":
                    // A failed parse leaves s at 0, and the clamp below lifts anything under 1 to
                    // 1: "abc" and "0.5" give 1, while "3" gives 3.
                    float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var s);
                    TipsPanel.SlowForTest = s >= 1f ? s : 1f;
                    result = "{\"slow\":" + TipsPanel.SlowForTest.ToString(CultureInfo.InvariantCulture) + "}";
                    return true;
                case "quest:state":
                    result = FirstQuests.DescribeForTest();
                    return true;
                case "quest:reset":
                    // Resets quest progress and tips state together, so the guide starts over
                    // along with the quests.
                    FirstQuests.ResetForTest();
                    TipsPanel.ResetForTest();
                    result = "{\"ok\":true}";
                    return true;
                case "stats:switch":
                    result = SettingsUI.StatisticsSwitchForTest(value);
                    return true;
                case "mute:switch":
                    result = SettingsUI.MuteAnimalsSwitchForTest(value);
                    return true;
                case "roomtexts:save":
                {
                    var nav = Object.FindFirstObjectByType<NavigatorUI>();
                    var gm = Object.FindFirstObjectByType<GameManager>();
                    if (nav == null || gm == null || gm.CurrentRoomData == null)
                    {
                        result = "{\"error\":\"no navigator or room\"}";
                        return true;
                    }
                    // The value has the form "description|tag, tag" and is split at the first '|'.
                    // For example, "Cozy|a, b" gives description "Cozy" and tags ["a","b"]. "Cozy"
                    // with no bar gives no tags, and "Cozy|" gives an empty tag array.
                    int sep = value.IndexOf('|');
                    string desc = sep < 0 ? value : value.Substring(0, sep);
                    string tagStr = sep < 0 ? "" : value.Substring(sep + 1);
                    var tags = string.IsNullOrWhiteSpace(tagStr)
                        ? new string[0]
                        : tagStr.Split(',');
                    // Trimming strips the spaces after the commas, so "a, b" stores "b" and not "
                    // b".
                    for (int i = 0; i < tags.Length; i++) tags[i] = tags[i].Trim();
                    nav.TestSaveRoomTexts(gm.CurrentRoomData.id, desc, tags);
                    // The answer pairs NavigatorUI.LastSaveResult with whatever the last read
                    // stored, without waiting for either.
                    result = Status();
                    return true;
                }
                case "roomtexts:read":
                {
                    // Reads description/tags back from the database for the current room,
                    // so the test can prove the save actually reached storage rather than
                    // just updating what is on screen.
                    var gm = Object.FindFirstObjectByType<GameManager>();
                    var client = SupabaseClient.Instance;
                    if (gm == null || gm.CurrentRoomData == null || client == null)
                    {
                        result = "{\"error\":\"no room\"}";
                        return true;
                    }
                    // Cleared before the fetch so Status reports "stored":null until a callback
                    // writes it, and a result left over from an earlier read is not mistaken for
                    // this one.
                    lastRead = "";
                    client.GetRoomFull(gm.CurrentRoomData.id,
                        full =>
                        {
                            // Builds a JSON array of escaped, quoted tags; if tags is null the
                            // array stays empty.
                            var tags = new StringBuilder();
                            if (full.tags != null)
                                for (int i = 0; i < full.tags.Length; i++)
                                    tags.Append(i > 0 ? "," : "").Append('"').Append(SupabaseClient.EscapeJson(full.tags[i])).Append('"');
                            lastRead = "{\"description\":\""
                                + SupabaseClient.EscapeJson(full.description ?? "")
                                + "\",\"tags\":[" + tags + "]}";
                        },
                        err => lastRead = "{\"error\":\"" + SupabaseClient.EscapeJson(err ?? "") + "\"}");
                    // Unless a callback has already run by this point, this first answer shows
                    // "stored":null.
                    result = Status();
                    return true;
                }
                case "roomtexts:status":
                    result = Status();
                    return true;
            }
            // Prefixed dump hooks are checked after the exact names; the rest of the name picks
            // the window, so "phone:dump:settings" dumps "settings".
            if (name.StartsWith("phone:dump:"))
            {
                result = Dump(name.Substring("phone:dump:".Length));
                return true;
            }
            return false;
        }

        /// <summary>
        /// lastRead is already JSON, so it is inserted without quotes or escaping; an empty
        /// lastRead becomes the literal null.
        /// </summary>
        static string Status()
        {
            return "{\"save\":\"" + SupabaseClient.EscapeJson(NavigatorUI.LastSaveResult ?? "")
                + "\",\"stored\":" + (string.IsNullOrEmpty(lastRead) ? "null" : lastRead) + "}";
        }

        /// <summary>
        /// Written by the GetRoomFull callbacks and read by Status, which ties a read and the later
        /// status polls together.
        /// </summary>
        static string lastRead = "";

        /// <summary>Window top-right controls. minSide is the smaller rendered
        /// side in screen pixels; a button below 38 is reported as not
        /// tappable.</summary>
        static string TopRight()
        {
            // Top-level fields: whether the compact phone layout is on and the screen size in
            // pixels, followed by the buttons array.
            var sb = new StringBuilder("{\"compact\":")
                .Append(PhoneLayout.Compact ? "true" : "false")
                .Append(",\"screen\":{\"w\":").Append(Screen.width)
                .Append(",\"h\":").Append(Screen.height).Append("},\"buttons\":[");
            bool first = true;
            // A local function that captures sb and first. A null component is skipped, so a
            // control that is missing is left out of the list rather than reported as an error.
            void Add(string label, Component c, bool isButton)
            {
                if (c == null) return;
                if (!first) sb.Append(',');
                first = false;
                var r = PhoneLayout.ScreenRect((RectTransform)c.transform);
                sb.Append("{\"name\":\"").Append(label)
                    .Append("\",\"shown\":").Append(c.gameObject.activeInHierarchy ? "true" : "false");
                AppendRect(sb, r);
                sb.Append(",\"minSide\":").Append(Mathf.Min(r.width, r.height).ToString("0.#", CultureInfo.InvariantCulture));
                // Only buttons can fail this test; for example, a 40×32 rect has minSide 32 and is
                // reported as not tappable.
                sb.Append(",\"tappable\":").Append(!isButton || Mathf.Min(r.width, r.height) >= 38f ? "true" : "false")
                    .Append('}');
            }
            Add("gear", Object.FindFirstObjectByType<GearButtonUI>(), true);
            var hud = Object.FindFirstObjectByType<RoomHudUI>();
            // The HUD controls are found by exact child names; a child that Find cannot locate
            // comes back null and Add skips it.
            if (hud != null)
            {
                Add("bell", hud.transform.Find("GlassIconBtn_kit-bell"), true);
                Add("trophy", hud.transform.Find("AchievementsButton"), true);
                Add("target", hud.transform.Find("GlassIconBtn_kit-target"), true);
                Add("beans", hud.transform.Find("BeansPill"), true);
            }
            Add("music", Object.FindFirstObjectByType<MusicControlUI>(), true);
            sb.Append("]}");
            return sb.ToString();
        }

        static string Dump(string which)
        {
            // An unknown window name also leaves root null and gets the same "not open" error.
            Transform root = null;
            switch (which)
            {
                case "reports":
                {
                    var ui = Object.FindFirstObjectByType<ReportsAdminUI>();
                    root = ui != null ? ui.transform : null;
                    break;
                }
                case "report":
                {
                    var ui = Object.FindFirstObjectByType<ReportDialogUI>();
                    root = ui != null ? ui.transform : null;
                    break;
                }
                case "account":
                {
                    var ui = Object.FindFirstObjectByType<AccountDeleteDialog>();
                    root = ui != null ? ui.transform : null;
                    break;
                }
                case "roomsettings":
                {
                    var ui = Object.FindFirstObjectByType<NavigatorUI>();
                    root = ui != null ? ui.EditDialogRoot : null;
                    break;
                }
                case "rooms":
                {
                    var ui = Object.FindFirstObjectByType<NavigatorUI>();
                    root = ui != null ? ui.NavPanelRoot : null;
                    break;
                }
                case "settings":
                {
                    var ui = Object.FindFirstObjectByType<SettingsUI>();
                    root = ui != null ? ui.transform : null;
                    break;
                }
            }
            if (root == null) return "{\"error\":\"window " + which + " is not open\"}";
            // The dump holds the window's screen rect, its visible texts with no skip name, and
            // then every active Selectable under it.
            var sb = new StringBuilder("{\"window\":\"").Append(which).Append("\",\"screen\":{\"w\":").Append(Screen.width)
                .Append(",\"h\":").Append(Screen.height).Append("},\"root\":")
                .Append(RectJson("root", root as RectTransform, true))
                .Append(",\"texts\":").Append(DumpTexts(root, null))
                .Append(",\"buttons\":[");
            bool firstB = true;
            // The false argument to GetComponentsInChildren leaves out inactive objects; each
            // remaining Selectable is written with shown set to true.
            foreach (var s in root.GetComponentsInChildren<UnityEngine.UI.Selectable>(false))
            {
                if (!s.gameObject.activeInHierarchy) continue;
                if (!firstB) sb.Append(',');
                firstB = false;
                sb.Append(RectJson(s.gameObject.name, s.transform as RectTransform, true));
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Writes a leading comma before each field, so the caller must already have written at
        /// least one field. The "0.#" format turns 12.34 into "12.3" and 12.0 into "12".
        /// </summary>
        static void AppendRect(StringBuilder sb, Rect r)
        {
            var inv = CultureInfo.InvariantCulture;
            sb.Append(",\"x\":").Append(r.x.ToString("0.#", inv))
              .Append(",\"y\":").Append(r.y.ToString("0.#", inv))
              .Append(",\"width\":").Append(r.width.ToString("0.#", inv))
              .Append(",\"height\":").Append(r.height.ToString("0.#", inv));
        }

        /// <summary>
        /// The shown flag is copied from the caller as given; this method does not check whether
        /// the object is active.
        /// </summary>
        public static string RectJson(string name, RectTransform rt, bool shown)
        {
            var r = PhoneLayout.ScreenRect(rt);
            var sb = new StringBuilder("{\"name\":\"")
                .Append(SupabaseClient.EscapeJson(name))
                .Append("\",\"shown\":").Append(shown ? "true" : "false");
            AppendRect(sb, r);
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// Besides the name, text and rect, this reports the size the text needs and whether it is
        /// clipped; t must not be null.
        /// </summary>
        public static string TextJson(string name, TMP_Text t)
        {
            var sb = new StringBuilder("{\"name\":\"")
                .Append(SupabaseClient.EscapeJson(name))
                .Append("\",\"text\":\"")
                .Append(SupabaseClient.EscapeJson(t.text ?? ""))
                .Append('"');
            var rt = t.rectTransform;
            var r = PhoneLayout.ScreenRect(rt);
            AppendRect(sb, r);
            // A label is clipped if the text it carries is taller or wider than the
            // box it sits in. Two ways to get there, so two checks: a wrapping
            // label can wrap into more lines than fit, and a single-line label that
            // simply will not fit just runs off the end (and its parent's mask).
            float pxPerUnit = Mathf.Abs(rt.lossyScale.x);
            bool wraps = t.textWrappingMode != TextWrappingModes.NoWrap;
            // TMP margins are left in x, top in y, right in z and bottom in w; the inner width is
            // clamped at zero so large margins cannot make it negative.
            float innerW = Mathf.Max(0f, rt.rect.width - t.margin.x - t.margin.z);
            // With effectively unlimited bounds, the preferred width is the natural width of the
            // text laid out without a width limit.
            float needW = t.GetPreferredValues(t.text ?? "", 100000f, 100000f).x;
            // A wrapping label is measured at its inner width, so its height grows with the number
            // of wrapped lines.
            float needH = wraps
                ? t.GetPreferredValues(t.text ?? "", innerW, 100000f).y
                : t.GetPreferredValues(t.text ?? "", 100000f, 100000f).y;
            // Half a unit of slack absorbs rounding: with an inner width of 100, a need of 100.4
            // is not truncated but 100.6 is.
            bool truncated = wraps
                ? needH > rt.rect.height - t.margin.y - t.margin.w + 0.5f
                : needW > innerW + 0.5f;
            var inv = CultureInfo.InvariantCulture;
            sb.Append(",\"needWidth\":").Append((needW * pxPerUnit).ToString("0.#", inv))
              .Append(",\"needHeight\":").Append((needH * pxPerUnit).ToString("0.#", inv))
              .Append(",\"wraps\":").Append(wraps ? "true" : "false")
              .Append(",\"truncated\":").Append(truncated ? "true" : "false");
            return sb.Append('}').ToString();
        }

        /// Visible text under root, with rects in raw screen pixels. skipName drops
        /// any text that has an ancestor with that name, so a caller can dump a
        /// panel without also dumping one of its own sub-popovers.
        public static string DumpTexts(Transform root, string skipName)
        {
            // A null root yields "[]".
            var sb = new StringBuilder("[");
            if (root != null)
            {
                bool first = true;
                int count = 0;
                foreach (var t in root.GetComponentsInChildren<TMP_Text>(false))
                {
                    if (!t.gameObject.activeInHierarchy) continue;
                    if (string.IsNullOrEmpty(t.text)) continue;
                    if (skipName != null && HasAncestorNamed(t.transform, root, skipName)) continue;
                    // The count only includes texts that passed the filters above, so at most 250
                    // entries are written.
                    if (++count > 250) break;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(TextJson(t.gameObject.name, t));
                }
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Checks t itself and each ancestor, stopping before stop, so the root's own name never
        /// matches but the text's own object can.
        /// </summary>
        static bool HasAncestorNamed(Transform t, Transform stop, string name)
        {
            for (var p = t; p != null && p != stop; p = p.parent)
                if (p.name == name) return true;
            return false;
        }
    }
}
