using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.UI
{
    /// <summary>Tiny dirty-guard for the editor popups. A panel registers what "dirty" means and what to
    /// throw away; a close path asks here first, and a dirty registered panel gets a shared
    /// "Discard changes?" prompt instead of vanishing. Panels that don't register keep closing silently.</summary>
    public static class DiscardGuard
    {
        public const string Title = "Discard changes?";
        public const string Line = "You have changes that are not saved yet.";
        static readonly Dictionary<string, (Func<bool> dirty, Action discard)> guards = new Dictionary<string, (Func<bool>, Action)>();

        public static void Register(string id, Func<bool> isDirty, Action discard = null) => guards[id] = (isDirty, discard);
        public static bool IsDirty(string id) => guards.TryGetValue(id, out var g) && g.dirty != null && g.dirty();
        /// <summary>Run the panel's own throw-away routine or, failing that, just close — used when a panel
        /// is closed from underneath, where there's no one left to answer the prompt.</summary>
        public static void Discard(string id, Action fallback)
        {
            if (guards.TryGetValue(id, out var g) && g.discard != null) g.discard();
            else fallback?.Invoke();
        }
        public static bool Differs(string baseline, string now) => !string.Equals(baseline ?? "", now ?? "", StringComparison.Ordinal);

        /// <summary>Closes at once when clean; otherwise offers Discard or Keep editing. When asked
        /// fromEscape while a MiniDialog is open or closed THIS FRAME, nothing happens, so the same
        /// keypress that dismissed the prompt doesn't immediately close the editor.</summary>
        public static void Ask(bool dirty, Action closeNow, Action keepEditing = null, bool fromEscape = false)
        {
            if (!dirty) { closeNow?.Invoke(); return; }
            if (fromEscape && (MiniDialog.IsOpen || MiniDialog.LastClosedFrame == Time.frameCount)) return;
            var spec = new MiniDialog.Spec { title = Title, body = Line, width = 340f };
            spec.buttons.Add(new MiniDialog.Button { label = "Discard", onClick = (id, idx) => { closeNow?.Invoke(); return false; } });
            spec.buttons.Add(new MiniDialog.Button { label = "Keep editing", primary = true, onClick = (id, idx) => { keepEditing?.Invoke(); return false; } });
            // If the prompt can't be shown, close like it was clean rather than leave the editor pending.
            if (MiniDialog.Show(spec) == null) closeNow?.Invoke();
        }
        public static void Ask(string id, Action closeNow, bool fromEscape = false) => Ask(IsDirty(id), closeNow, fromEscape: fromEscape);
    }
}
