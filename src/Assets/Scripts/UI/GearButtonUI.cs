/*
 * Builds a 36-unit settings button pinned 14 units in from the top-right corner; a click toggles
 * the first SettingsUI found in the scene, if there is one.
 */
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    // The gear that opens settings.
    public class GearButtonUI : MonoBehaviour
    {
        void Start()
        {
            BuildUI();
        }

        void BuildUI()
        {
            var rt = GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 1);
            rt.sizeDelta = new Vector2(36, 36);
            rt.anchoredPosition = new Vector2(-14, -14);

            var bg = MidnightGlassUI.GlassFill(rt, 10, false);
            var button = gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            // With no transition the button does not tint when pressed.
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() =>
            {
                var settings = FindFirstObjectByType<SettingsUI>();
                if (settings != null) settings.Toggle();
            });

            UIIcons.AddChild(gameObject, "kit-gear", 16, GlassKit.Muted);

            // What the gear does, on the thing that does it.
            UITooltip.Attach(gameObject, "Settings");

            // Hands PhoneLayout a callback that re-places the button with PlaceTopRight.
            PhoneLayout.Watch(gameObject, () => PhoneLayout.PlaceTopRight(rt));
        }
    }
}
