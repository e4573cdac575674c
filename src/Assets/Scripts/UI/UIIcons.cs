using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Real icon sprites (Resources/UIIcons/*.png), in place of the emoji glyphs CafeUI.Icon draws.
    /// Emoji only render on a machine whose font has them and vanish on a fresh install; these do not.
    ///
    /// Colour is the caller's: pass it to Create, or set image.color directly. Sprites from a
    /// coloured set keep their own colours.
    /// </summary>
    public static class UIIcons
    {
        /// <summary>
        /// Name → resolved sprite, including misses stored as null. A cached null is retried on the
        /// next Get.
        /// </summary>
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        // -------------------------------------------------- icon sets ----
        //
        // Alternative renderings of the same icons, chosen by the "icon_set" preference. The sets
        // live in Resources/IconSets/{set}/{subject}.png; names without a subject fall back to UIIcons/.
        /// <summary>The switchable sets, in picker order.</summary>
        public static readonly string[] Sets = { "default", "duotone", "clay", "flat", "line", "pixel", "chalk" };
        /// <summary>Names the sets to people, in the same order.</summary>
        public static readonly string[] SetLabels = { "Standard (line icons)", "Two-tone", "Clay", "Flat (like the bean)", "Line, drawn", "Pixel", "Chalk" };

        // Icon name → subject in the icon sets. Both name vocabularies are mapped, so an icon
        // requested under either spelling resolves to the same subject.
        static readonly Dictionary<string, string> subjectOf = new Dictionary<string, string>
        {
            { "bean", "bean" },
            { "kit-map", "map" }, { "map", "map" },
            { "kit-users", "friends" }, { "users", "friends" },
            { "kit-msg", "chat" }, { "message-circle", "chat" },
            { "kit-bag", "bag" }, { "kit-cart", "bag" }, { "store", "bag" },
            { "kit-sofa", "sofa" },
            { "kit-shirt", "shirt" },
            { "kit-qa", "question" },
            { "kit-star", "star" }, { "star", "star" },
            { "kit-gear", "gear" }, { "settings", "gear" },
            { "kit-music", "music" }, { "music", "music" },
            { "kit-bell", "bell" }, { "bell", "bell" },
            { "kit-target", "crosshair" },
            { "kit-send", "plane" }, { "send", "plane" },
            { "kit-smile", "smile" }, { "smile", "smile" },
            { "calendar", "calendar" },
            { "kit-x", "x" }, { "x", "x" },
            { "kit-back", "back" }, { "arrow-left", "back" },
            { "kit-plus", "plus" },
            { "kit-search", "search" },
            { "check", "check" },
            { "kit-grip", "grip" },
            { "kit-rotate", "rotate" },
            { "kit-move", "move" },
            { "kit-pickup", "pickup" },
            { "trash-2", "trash" },
            { "pencil", "pencil" },
            { "kit-lock", "lock" },
            { "kit-eye", "eye" },
            { "link", "link" },
            { "arrow-left-right", "swap" }, { "kit-trade", "swap" },
            { "kit-globe", "globe" }, { "globe", "globe" },
            { "kit-heart", "heart" }, { "heart", "heart" },
            { "kit-coffee", "coffee" }, { "coffee", "coffee" },
            { "kit-img", "image" }, { "image", "image" },
            { "book-open", "book" },
            { "volume-2", "volume" },
            { "volume-x", "mute" },
            { "triangle-alert", "alert" },
            { "kit-flag", "flag" },
            { "kit-dice", "dice" },
            { "home", "home" },
            { "flame", "flame" },
            { "moon", "moon" },
            { "megaphone", "megaphone" },
            { "palette", "palette" },
            { "package", "package" },
            { "play", "play" },
            { "user-round", "user" }, { "kit-user", "user" },
            { "kit-mail", "mail" },
            { "kit-sit", "sit" },
            { "landmark", "landmark" },
            { "kit-trophy", "trophy" },
        };

        static string activeSet;
        public static string ActiveSet
        {
            get
            {
                // Read lazily once. With no saved preference the set is "clay", while an unknown
                // name passed to SetActiveSet becomes "default".
                if (activeSet == null) activeSet = PlayerPrefs.GetString("icon_set", "clay");
                return activeSet;
            }
        }

        /// <summary>True when the sprite carries its own colours (must not be tinted).</summary>
        public static bool IsColoured(Sprite s) => s != null && coloured.Contains(s);

        /// <summary>Switch icon set at runtime: reskins every live icon image in place.</summary>
        public static void SetActiveSet(string set)
        {
            // An unrecognised set name falls back to "default" rather than being stored.
            if (System.Array.IndexOf(Sets, set) < 0) set = "default";
            activeSet = set;
            PlayerPrefs.SetString("icon_set", set);
            PlayerPrefs.Save();
            // Only the name cache is cleared. nameOf and coloured keep old sprites, so icons still
            // showing them can be recognised below.
            cache.Clear();
            // Re-resolve every sprite swapped through UIIcons.
            var imgs = Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var img in imgs)
            {
                if (img.sprite == null) continue;
                if (!imageName.TryGetValue(img, out string name))
                {
                    // An image never passed through Create or Set is recognised by its sprite; any
                    // other image is skipped.
                    if (!nameOf.TryGetValue(img.sprite, out name)) continue; // not an icon
                    imageName[img] = name;
                }
                else if (!nameOf.ContainsKey(img.sprite)) { imageName.Remove(img); continue; }
                // Record an icon's tint while it is not coloured, before Paint takes ownership.
                if (!IsColoured(img.sprite)) originalTint[img] = img.color;
                var next = Get(name);
                // If the new set and the fallback both lack the icon, the image keeps its current
                // sprite.
                if (next == null) continue;
                img.sprite = next;
                Paint(img, name);
            }
        }

        // Sprites that carry their own colours and so must NOT be recoloured.
        static readonly HashSet<Sprite> coloured = new HashSet<Sprite>();

        // The tint an icon had, restored when it switches back to a single-colour sprite.
        static readonly Dictionary<Image, Color> originalTint = new Dictionary<Image, Color>();

        // Image → icon name, so a set switch can re-resolve a live icon.
        static readonly Dictionary<Image, string> imageName = new Dictionary<Image, string>();

        /// <summary>Sprite for an icon name, resolved through the active set and cached.</summary>
        public static Sprite Get(string name)
        {
            // A cached null falls through and loads again.
            if (cache.TryGetValue(name, out Sprite s) && s != null) return s;
            // The bean comes from the Brand folder and stays the same under any set.
            Sprite spriteResult = null;
            // The bean is always treated as coloured, whatever the set.
            if (name == "bean") { spriteResult = Resources.Load<Sprite>("Brand/bean"); if (spriteResult != null) coloured.Add(spriteResult); }
            // Only names in subjectOf consult the active set; any other name loads straight from
            // UIIcons/.
            if (spriteResult == null && subjectOf.TryGetValue(name, out string subject))
            {
                string set = ActiveSet;
                spriteResult = Resources.Load<Sprite>(string.Concat("IconSets/", set, "/", subject));
                // Every set but the line set keeps its own colours.
                if (spriteResult != null && set != "line") coloured.Add(spriteResult);
            }
            // Fallback when the set has no art for the subject.
            if (spriteResult == null) spriteResult = Resources.Load<Sprite>(string.Concat("UIIcons/", name));
            if (spriteResult == null) Debug.LogWarning("[UIIcons] Missing icon sprite: UIIcons/" + name);
            else nameOf[spriteResult] = name; // remember which icon this sprite is
            cache[name] = spriteResult;
            return spriteResult;
        }

        // Reverse lookup: sprite -> icon name, for icons that arrive by swapped sprite rather than
        // through Create/Set.
        static readonly Dictionary<Sprite, string> nameOf = new Dictionary<Sprite, string>();

        // Enlarge a coloured icon of 18 units or more.
        const float ColouredScale = 1.3f;

        /// <summary>
        /// Apply the image's colour rule for this sprite: a coloured sprite is handed to
        /// ColouredIconState, a single-colour one gets its original tint back.
        /// </summary>
        static void Paint(Image img, string name)
        {
            bool col = IsColoured(img.sprite);
            var state = img.GetComponent<ColouredIconState>();
            if (col)
            {
                if (state == null) state = img.gameObject.AddComponent<ColouredIconState>();
                state.Bind(img);
            }
            else
            {
                if (state != null) Object.Destroy(state);
                if (originalTint.TryGetValue(img, out Color orig)) img.color = orig;
            }
            // Coloured icons other than the bean are enlarged when at least 18 wide: a 24-unit
            // icon is scaled 1.3, the toast's 13-unit icon stays at 1.
            float backing = col && name != "bean" && img.rectTransform.rect.width >= 18f
                ? ColouredScale
                : 1f;
            var s = img.rectTransform.localScale;
            // Scale is changed only when it is 1 or 1.3, so a scale a caller set for another
            // reason is left alone.
            if (Mathf.Approximately(s.x, 1f) || Mathf.Approximately(s.x, ColouredScale))
                img.rectTransform.localScale = new Vector3(backing, backing, 1f);
        }

        /// <summary>
        /// Create a square image-based icon, tinted with @color (cream by default); a coloured
        /// sprite is painted by its own rule.
        /// </summary>
        public static (GameObject go, Image img) Create(Transform parent, string name, float size,
            Color? color = null)
        {
            var rawGo = new GameObject("Icon_" + name, typeof(RectTransform));
            rawGo.transform.SetParent(parent, false);
            rawGo.GetComponent<RectTransform>().sizeDelta = new Vector2(size, size);
            Image img = rawGo.AddComponent<Image>();
            img.sprite = Get(name);
            imageName[img] = name;
            img.color = color ?? CafeUI.Cream;
            // Single-colour icons keep the colour set above and skip Paint; coloured ones store
            // that colour first so it can be restored later.
            if (IsColoured(img.sprite))
            {
                originalTint[img] = img.color;
                Paint(img, name);
            }
            img.raycastTarget = false;
            img.preserveAspect = true;
            if (img.sprite == null) img.enabled = false; // no art: show nothing, not a hollow square
            return (rawGo, img);
        }

        /// <summary>Create and centre an icon on a parent GameObject.</summary>
        public static Image AddChild(GameObject parent, string name, float size, Color? color = null)
        {
            var (go, img) = Create(parent.transform, name, size, color);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot     = new Vector2(0.5f, 0.5f);
            return img;
        }

        /// <summary>Swap an existing image's icon, preserving its tint colour.</summary>
        public static void Set(Image img, string name)
        {
            if (img == null) return;
            // The tint is recorded before the swap, and only while the current sprite is
            // single-colour.
            if (!IsColoured(img.sprite)) originalTint[img] = img.color;
            img.sprite = Get(name);
            imageName[img] = name;
            Paint(img, name);
            img.enabled = img.sprite != null;
        }
    }
}
