using NorsaVia.Network;
using NorsaVia.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Owns the small "🫘 N Beans" row displayed at the bottom of the nametag
    /// card and the Profile card.
    /// </summary>
    public static class BadgeDisplayUI
    {
        /// <summary>
        /// Bean footer on nametag + profile scroll lists. The local player's
        /// count comes straight from progression; anyone else's is fetched,
        /// and the row is skipped if the list is gone by then.
        /// </summary>
        public static void AddBeanCount(RectTransform scrollContent, string userId)
        {
            // With no client there is no row, not even for the local player.
            var supabase = SupabaseClient.Instance;
            if (supabase == null) return;

            var pm = ProgressionManager.Instance;
            // The local player's count comes straight from progression with no network call.
            if (pm != null && userId == supabase.UserId)
            {
                CreateBeanCountRow(scrollContent, pm.Beans);
                return;
            }

            // The error callback is null, so a failed fetch adds no row. A fetched row is appended
            // as the last child when it arrives.
            supabase.GetUserStats(userId,
                stats =>
                {
                    // A destroyed list compares equal to null in Unity.
                    if (scrollContent == null) return;
                    // Missing stats show as 0 Beans.
                    CreateBeanCountRow(scrollContent, stats?.beans ?? 0);
                },
                null);
        }

        private static void CreateBeanCountRow(RectTransform scrollContent, int beans)
        {
            var beanRow = new GameObject("BeanCountRow", typeof(RectTransform));
            beanRow.transform.SetParent(scrollContent, false);
            var rowLE = beanRow.AddComponent<LayoutElement>();
            rowLE.preferredHeight = 24;
            var rowLayout = CafeCanvasUI.AddHorizontalLayout(beanRow, 8f, false, true);
            rowLayout.childAlignment = TextAnchor.MiddleLeft;

            var beanIconObj = UIIcons.Create(beanRow.transform, "bean",
                16f, CafeUI.GoldAccent).Item1;
            var iconLE = beanIconObj.GetOrAdd<LayoutElement>();
            iconLE.minWidth = iconLE.preferredWidth = 16;
            iconLE.minHeight = iconLE.preferredHeight = 16;
            // A fixed 16-pixel icon with zero flexible width keeps the row packed to the left.
            iconLE.flexibleWidth = 0;

            var beanText = GlassStyle.Text(beanRow.transform, $"{beans} Beans",
                GlassStyle.Role.Body, GlassKit.Text);
            beanText.fontStyle = FontStyles.Bold;
            // Keeps large counts on one line within the 24-pixel row.
            beanText.textWrappingMode = TextWrappingModes.NoWrap;
            beanText.alignment = TextAlignmentOptions.MidlineLeft;
            var beanTextLE = beanText.gameObject.AddComponent<LayoutElement>();
            beanTextLE.flexibleWidth = 0;
        }
    }
}
