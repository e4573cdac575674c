using System.Globalization;
using System.Text;
using UnityEngine;
using NorsaVia.Character;
using NorsaVia.Furniture;
using NorsaVia.Player;
using NorsaVia.Room;

namespace NorsaVia.Testing
{
    /// <summary>
    /// Test-only eyes and hands for the avatar. Handles "mc:" commands
    /// (mc:act, mc:pose, mc:spawn, mc:snack, mc:face, mc:zoom, mc:free, mc:rect, mc:staff)
    /// so a run can see what the character is doing instead of inferring it
    /// from movement.
    /// </summary>
    public static class MocapTestHooks
    {
        private static NorsaVia.Character.Character3DDirect Me()
        {
            var p = Object.FindFirstObjectByType<PlayerController>();
            return p != null ? p.GetComponent<Character3DDirect>() : null;
        }

        [System.Serializable]
        private class Answer
        {
            public bool ok;
            public string error;
            public float x, y, w, h;   // character bounds, screen space
            public float sw, sh;
            public string text;
        }

        private static Answer Rect(Character3DDirect ch, bool ok)
        {
            var a = new Answer { ok = ok, sw = Screen.width, sh = Screen.height };
            var cam = Camera.main;
            if (ch == null || cam == null) return a;

            // Report held item renderers relative to the head.
            var text = new System.Text.StringBuilder();
            Transform head = null;
            foreach (var tr in ch.GetComponentsInChildren<Transform>(true))
                if (tr.name == "head") { head = tr; break; }
            foreach (var r in ch.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.enabled && (r.name.StartsWith("held_") || r.name.StartsWith("item_")))
                    text.Append($"{r.name} bounds {(head != null ? (r.bounds.center - head.position).ToString("F2") : "?")} ext {r.bounds.extents.ToString("F2")}; ");
            a.text = text.ToString();

            // Project the eight corners of the character bounds to screen space.
            var b = ch.GetBounds();
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var corner = b.center + Vector3.Scale(b.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var s = cam.WorldToScreenPoint(corner);
                minX = Mathf.Min(minX, s.x); maxX = Mathf.Max(maxX, s.x);
                minY = Mathf.Min(minY, s.y); maxY = Mathf.Max(maxY, s.y);
            }
            a.x = minX; a.y = minY; a.w = maxX - minX; a.h = maxY - minY;
            return a;
        }

        /// <summary>Handles an "mc:" command; returns false when the name is not one of them.</summary>
        public static bool TryHandle(string name, string value, out string result)
        {
            result = null;
            if (name == null || !name.StartsWith("mc:")) return false;
            var me = Me();
            switch (name.Substring(3))
            {
                case "act":
                    result = JsonUtility.ToJson(Rect(me, CharacterActs.PerformLocal(value)));
                    return true;
                case "pose":
                {
                    // clip|seconds[|held item]: put the player on an action clip
                    // at the given time, so a shot can be framed mid-motion.
                    var parts = (value ?? "").Split('|');
                    if (me == null || parts.Length < 2) { result = "{\"error\":\"need clip|seconds\"}"; return true; }
                    if (parts.Length > 2) me.SetHeldItemTransient(parts[2].Replace(';', '|'));
                    bool ok = me.ExportPose(parts[0], float.Parse(parts[1], CultureInfo.InvariantCulture));
                    result = JsonUtility.ToJson(Rect(me, ok));
                    return true;
                }
                case "spawn":
                {
                    // itemId|x|y: places the item at four times the given grid coordinates.
                    var parts = (value ?? "").Split('|');
                    var placement = Object.FindFirstObjectByType<FurniturePlacement>();
                    var item = FurnitureCatalog.Get(parts[0]);
                    if (placement == null || item == null) { result = "{\"error\":\"no placement or item\"}"; return true; }
                    var g = new Vector2Int(int.Parse(parts[1]) * 4, int.Parse(parts[2]) * 4);
                    var placed = placement.Place(item, g, 0);
                    result = "{\"ok\":" + (placed != null ? "true" : "false") + "}";
                    return true;
                }
                case "snack":
                {
                    // Uses the first vending machine found in the scene.
                    var all = Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None);
                    for (int i = 0; i < all.Length; i++)
                    {
                        var f = all[i];
                        if (f.Data == null || f.Data.id != "cafe_vending_machine") continue;
                        NorsaVia.Furniture.VendingMachine.Use(f);
                        result = "{\"ok\":true}";
                        return true;
                    }
                    result = "{\"error\":\"no machine\"}";
                    return true;
                }
                case "face":
                    me?.SetDirection(int.Parse(value));
                    result = "{\"ok\":true}";
                    return true;
                case "zoom":
                {
                    // Applies the given number of wheel clicks, centred on the character.
                    var cam = Object.FindFirstObjectByType<NorsaVia.Room.IsometricCamera>();
                    var rect = Rect(me, me != null);
                    var far = new Vector2(rect.x + rect.w / 2f, rect.y + rect.h / 2f);
                    int clicks = int.Parse(value);
                    for (int i = 0; i < Mathf.Abs(clicks); i++)
                        cam?.ApplyWheelZoomAt(clicks > 0 ? 1f : -1f, far);
                    result = JsonUtility.ToJson(Rect(me, cam != null));
                    return true;
                }
                case "free":
                    // Everything mc:act / mc:pose set, let go at once: any action
                    // cancelled, the held item cleared, realtime animation resumed.
                    me?.CancelAction();
                    me?.SetHeldItemTransient(null);
                    me?.ResumeRealtime();
                    result = "{\"ok\":true}";
                    return true;
                case "rect":
                    result = JsonUtility.ToJson(Rect(me, me != null));
                    return true;
                case "staff":
                {
                    var seated = new System.Text.StringBuilder();
                    foreach (var s in NorsaVia.Room.CafeCrew.Staff)
                        if (s != null) seated.Append($"{s.StaffName}/{s.RoleName}/seated={s.IsSeated};");
                    seated.Append(" log=");
                    foreach (var l in NorsaVia.Character.Character3DDirect.ActionLog) seated.Append($"{l};");
                    result = JsonUtility.ToJson(new Answer { ok = true, text = seated.ToString() });
                    return true;
                }
                default:
                    return false;
            }
        }
    }
}
