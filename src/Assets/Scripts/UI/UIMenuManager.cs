using System;
using System.Collections.Generic;
using UnityEngine;
using NorsaVia.UI; // para usar la verja del descarte

namespace NorsaVia.UI
{
    public static class UIMenuManager
    {
        private static readonly List<(string id, Func<bool> isOpen, Action close, RectTransform window)> menus
            = new List<(string id, Func<bool> isOpen, Action close, RectTransform window)>();

        // Categoría de cada panel = su ranura (main/inspect). Abrir un panel cierra solo los
        // paneles abiertos de su misma ranura.
        private static readonly Dictionary<string, string> dockSlots = new Dictionary<string, string>
        {
            ["navigator"] = "main", ["beanshop"] = "main", ["guestbook"] = "main",
            ["qaboard"] = "main", ["projectcard"] = "main",
            ["inventory"] = "main", ["friends"] = "main", ["settings"] = "main", ["trade"] = "main",
            ["chat-history"] = "main", ["studio"] = "main", ["achievements"] = "main",
            ["roomvotes"] = "main",
            ["profile"] = "inspect", ["self-panel"] = "inspect", ["player-info"] = "inspect",
            ["furniture-info"] = "inspect", ["away-report"] = "inspect",
            ["room-stats"] = "main",
            ["displaycard"] = "inspect"
        };

        public static void Register(string id, Func<bool> isOpen, Action close, RectTransform window = null)
        {
            for (int i = 0; i < menus.Count; i++)
                if (menus[i].id == id) { menus[i] = (id, isOpen, close, window); return; }
            menus.Add((id, isOpen, close, window));
        }

        public static bool AnyRegisteredMenuOpen
        {
            get
            {
                for (int i = menus.Count - 1; i >= 0; i--)
                    if (menus[i].isOpen != null && menus[i].isOpen()) return true;
                return false;
            }
        }

        public static void CloseOthers(string id)
        {
            // El panel recién abierto (id) manda: se cierra SOLO lo que comparte su ranura (main o
            // inspect). Un panel sin ranura no cierra nada.
            dockSlots.TryGetValue(id, out string mySlot);
            for (int i = menus.Count - 1; i >= 0; i--)
            {
                var m = menus[i];
                if (m.id == id) continue;
                if (mySlot == null || !dockSlots.TryGetValue(m.id, out string slot) || slot != mySlot) continue;
                if (m.isOpen == null || !m.isOpen()) continue;
                if (DiscardGuard.IsDirty(m.id)) { var dirtyMenu = m; DiscardGuard.Ask(true, () => { DiscardGuard.Discard(dirtyMenu.id, dirtyMenu.close); }, () => { CloseWindow(id); }); continue; }
                if (m.close != null) m.close();
            }

            for (int i = 0; i < menus.Count; i++)
            {
                if (menus[i].id != id) continue;
                var win = menus[i].window;
                if (win == null) break;
                // El raise se hace AQUÍ, tras cerrar los demás paneles de la ranura.
                WindowFocus.RaiseToFront(win);
                var wf = win.GetComponentInChildren<WindowFocus>(true);
                if (wf == null) break;
                // Aplica la posición de su categoría y lo aparta de los paneles abiertos que solape.
                var dp = wf.Panel.GetComponentInChildren<DraggablePanel>(true);
                if (dp != null) dp.ApplyCategoryPosition();
                WindowFocus.AvoidOverlap(wf.Panel);
                // Encaja la nueva posición dentro del área visible.
                DraggablePanel.ClampPanelToParent(wf.Panel);
                break;
            }
        }

        /// <summary>Cierra el menú indicado si está abierto, preguntando antes si tiene cambios sin guardar.</summary>
        public static void CloseMenu(string id)
        {
            for (int i = menus.Count - 1; i >= 0; i--)
            {
                if (menus[i].id != id) continue;
                if (menus[i].isOpen == null || !menus[i].isOpen()) break;
                var close = menus[i].close;
                DiscardGuard.Ask(DiscardGuard.IsDirty(id), () => { DiscardGuard.Discard(id, close); });
                break;
            }
        }

        private static void CloseWindow(string id)
        {
            for (int i = menus.Count - 1; i >= 0; i--)
            {
                if (menus[i].id != id) continue;
                if (menus[i].isOpen == null || !menus[i].isOpen()) break;
                if (menus[i].close != null) menus[i].close();
                break;
            }
        }
    }
}
