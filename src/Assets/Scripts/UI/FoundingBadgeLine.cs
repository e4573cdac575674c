/*
 * Builds a hidden row at the top of a container holding a gold star and a bold label, then asks
 * FoundingMembers for the user's number; when the callback yields badge text, it fills and sizes
 * the label, shows the row and runs the relayout callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using NorsaVia.Progression;

namespace NorsaVia.UI
{
    public static class FoundingBadgeLine
    {
        public static void Add(Transform root, string userId, Action relayout)
        {
            if (root == null || string.IsNullOrEmpty(userId)) return;

            GameObject row = new GameObject("FoundingMember", typeof(RectTransform));
            row.transform.SetParent(root, false);
            // Puts the row above any existing children.
            row.transform.SetAsFirstSibling();
            HorizontalLayoutGroup layout = CafeCanvasUI.AddHorizontalLayout(row, 6f, false, false);
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childAlignment = TextAnchor.MiddleLeft;
            row.AddComponent<LayoutElement>().preferredHeight = 18f;

            GameObject star = UIIcons.Create(row.transform, "star", 14f, FoundingMembers.Gold).Item1;
            LayoutElement starLe = star.GetOrAdd<LayoutElement>();
            starLe.minWidth = starLe.preferredWidth = 14f;
            starLe.minHeight = starLe.preferredHeight = 14f;

            TextMeshProUGUI label = GlassStyle.Text(row.transform, "", GlassStyle.Role.Small, FoundingMembers.Gold);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.fontStyle = FontStyles.Bold;
            label.rectTransform.sizeDelta = new Vector2(220f, 18f);

            UITooltip.Attach(row, "One of the first 500 players to register", false, false);
            // Stays hidden until badge text arrives; with null text it never appears.
            row.SetActive(false);

            FoundingMembers.NumberOf(userId, n =>
            {
                string text = FoundingMembers.BadgeText(n);
                // Unity's null check also catches a row destroyed before the callback ran.
                if (row == null || text == null) return;
                label.text = text;
                // Width fits the measured text plus 2; a 150-wide measurement gives 152.
                label.rectTransform.sizeDelta = new Vector2(label.GetPreferredValues(text, 400f, 18f).x + 2f, 18f);
                row.SetActive(true);
                // Lets the caller rebuild layout now that the row takes space.
                relayout?.Invoke();
            });
        }
    }
}
