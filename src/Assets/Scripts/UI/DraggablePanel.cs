using UnityEngine;
using UnityEngine.EventSystems;

namespace NorsaVia.UI
{
    public class DraggablePanel : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform panelRt;
        private string prefsKey;
        private Vector2 dragOffset;

        public void Setup(RectTransform panel, string key)
        {
            panelRt = panel;
            prefsKey = key;
            // Posición POR CATEGORÍA (Main/Inspect): tiene prioridad sobre la individual, así que
            // mover un panel mueve a todos los de su categoría. Sin save de categoría, la individual.
            // Al final, ClampToParent() encaja en pantalla.
            if (!ApplyCategoryPosition()
                && !string.IsNullOrEmpty(prefsKey) && PlayerPrefs.HasKey(prefsKey + "_x"))
            {
                float x = PlayerPrefs.GetFloat(prefsKey + "_x");
                float y = PlayerPrefs.GetFloat(prefsKey + "_y");
                panelRt.anchoredPosition = new Vector2(x, y);
            }
            ClampToParent();
        }

        // Categoría = grupo de paneles que comparten una misma posición guardada (esquina TL).
        private static string CategoryKey(string key)
        {
            switch (key)
            {
                case "ui_pos_navigator": case "ui_pos_friends": case "ui_pos_beanshop":
                case "ui_pos_inventory": case "ui_pos_trade": case "ui_pos_chat_history":
                case "ui_pos_guestbook": case "ui_pos_settings":
                    return "ui_pos_cat_main";
                case "ui_pos_furniture_info": case "ui_pos_player_info":
                case "ui_pos_profile": case "ui_pos_self_panel":
                    return "ui_pos_cat_inspect";
                // Keys not listed here use only their own per-panel save.
                default: return null;
            }
        }

        // Esquina superior-izq de rt en el espacio de su parent.
        private static Vector2 TopLeftInParent(RectTransform rt, RectTransform parent)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            // GetWorldCorners orders the corners bottom-left, top-left, top-right, bottom-right,
            // so c[1] is the top-left corner.
            return parent.InverseTransformPoint(c[1]);
        }

        // Aplica la posición por categoría SOLO si existe save: como manda sobre la individual,
        // mover un panel mueve todos los de su categoría. Devuelve true si la aplicó.
        public bool ApplyCategoryPosition()
        {
            string cat = CategoryKey(prefsKey);
            if (panelRt == null || cat == null || !PlayerPrefs.HasKey(cat + "_x")) return false;
            var parent = panelRt.parent as RectTransform;
            if (parent == null) return false;
            var v = new Vector2(PlayerPrefs.GetFloat(cat + "_x"),
                                PlayerPrefs.GetFloat(cat + "_y"));
            var cur = TopLeftInParent(panelRt, parent);
            // Moving by the difference between the saved and current corners works for any anchor
            // or pivot. Example: saved (10,-20) and current (30,-50) shift the panel by (-20,+30).
            panelRt.anchoredPosition += v - cur;   // lleva la esquina TL a la guardada
            ClampToParent();
            return true;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            Room.RoomCursorController.SetWindowDragging(true);
            WindowFocus.RaiseToFront(panelRt);
            Vector2 localPoint;
            var parent = panelRt.parent as RectTransform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, eventData.position, eventData.pressEventCamera, out localPoint);
            // The offset keeps the grabbed point under the pointer instead of snapping the panel's
            // anchor to it.
            dragOffset = panelRt.anchoredPosition - localPoint;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (panelRt == null) return;
            Vector2 localPoint;
            var parent = panelRt.parent as RectTransform;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, eventData.position, eventData.pressEventCamera, out localPoint);
            panelRt.anchoredPosition = localPoint + dragOffset;
            ClampToParent();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            Room.RoomCursorController.SetWindowDragging(false);
            // The cursor drag state is cleared before this early return, so a panel without a key
            // still releases it.
            if (string.IsNullOrEmpty(prefsKey) || panelRt == null) return;
            ClampToParent();
            // The per-panel save stores anchoredPosition, while the category save stores the
            // top-left corner; the two are not interchangeable.
            PlayerPrefs.SetFloat(prefsKey + "_x", panelRt.anchoredPosition.x);
            PlayerPrefs.SetFloat(prefsKey + "_y", panelRt.anchoredPosition.y);
            // Guardar la categoría como la esquina TL en el espacio del parent, las mismas
            // unidades que usa ApplyCategoryPosition al restaurarla.
            string cat = CategoryKey(prefsKey);
            if (cat != null)
            {
                var prect = panelRt.parent as RectTransform;
                if (prect != null)
                {
                    Vector2 tl = TopLeftInParent(panelRt, prect);
                    PlayerPrefs.SetFloat(cat + "_x", tl.x);
                    PlayerPrefs.SetFloat(cat + "_y", tl.y);
                }
            }
        }

        // Si el panel se desactiva durante un arrastre, OnEndDrag no llega: se libera aquí el
        // estado de arrastre del cursor, simétrico al SetWindowDragging(true) de OnBeginDrag.
        private void OnDisable()
        {
            // This can run without a matching drag start, so SetWindowDragging(false) is also
            // called when no drag is active.
            Room.RoomCursorController.SetWindowDragging(false);
        }
        private void ClampToParent()
        {
            ClampPanelToParent(panelRt);
        }

        // Encaja el panel dentro del área visible de su parent con un margen, en los dos ejes.
        public const float ViewportMargin = 8f;
        public static void ClampPanelToParent(RectTransform panelRt, float margin = ViewportMargin)
        {
            if (panelRt == null || !(panelRt.parent is RectTransform parent)) return;
            // El VIEWPORT = el SafeArea de la pantalla. Fallback si no hay area: pantalla entera.
            Canvas canvas = parent.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the screen-to-local conversion.
            UnityEngine.Camera guiCam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ? canvas.worldCamera : null;
            Rect area = Screen.safeArea;
            if (area.width <= 0f || area.height <= 0f) area = new Rect(0f, 0f, Screen.width, Screen.height);
            // If either corner cannot be mapped, nothing is scaled, moved or tracked.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, area.min, guiCam, out Vector2 b0) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, area.max, guiCam, out Vector2 b1)) return;
            // Local units per screen pixel, so the margin stays 8 screen pixels. Example: a 1000
            // px wide safe area spanning 2000 local units gives px = 2 and a 16-unit inset.
            float px = area.width  > 0f ? Mathf.Abs(b1.x - b0.x) / area.width  : 1f;
            float py = area.height > 0f ? Mathf.Abs(b1.y - b0.y) / area.height : 1f;
            Rect vis = Rect.MinMaxRect(b0.x + margin * px, b0.y + margin * py,
                                       b1.x - margin * px, b1.y - margin * py);

            // Movil: reduce la escala del panel (entre 0.6 y 1) para que quepa en el area visible.
            var corners = new Vector3[4];
            if (PhoneLayout.TouchPhone)
            {
                panelRt.GetWorldCorners(corners);
                Vector3 touchMin = parent.InverseTransformPoint(corners[0]);
                Vector3 touchMax = parent.InverseTransformPoint(corners[2]);
                float currentScale = Mathf.Max(0.01f, panelRt.localScale.x);
                // Dividing by the current scale gives the unscaled size, so repeated calls do not
                // shrink the panel further. Example: 420 units wide at 0.7 gives 600 units.
                float savedWidth = Mathf.Max(1f, (touchMax.x - touchMin.x) / currentScale);
                float savedHeight = Mathf.Max(1f, (touchMax.y - touchMin.y) / currentScale);
                // Example: unscaled width 800 in a 560-wide area gives 0.7. In a 400-wide area it
                // gives 0.5, which is raised to 0.6, and the edge clamp below then decides the
                // overflow.
                float phoneScale = Mathf.Clamp(Mathf.Min(
                    1f,
                    vis.width / savedWidth,
                    vis.height / savedHeight), 0.6f, 1f);
                // The 0.005 tolerance avoids rewriting the scale on every call. Panels already
                // scaled above 1 are left alone. Only localScale.x is read, so the scale is
                // assumed uniform.
                if (Mathf.Abs(phoneScale - currentScale) > 0.005f && currentScale <= 1.001f)
                    panelRt.localScale = new Vector3(phoneScale, phoneScale, 1f);
            }

            // Encaje por esquinas: vale para cualquier ancla y pivote.
            panelRt.GetWorldCorners(corners);
            Vector3 tl = parent.InverseTransformPoint(corners[0]);
            Vector3 br = parent.InverseTransformPoint(corners[2]);
            // corners[0] is the lower-left and corners[2] the upper-right corner, in parent space.
            // If the panel is larger than the visible area, the left or lower edge wins because it
            // is tested first.
            float dx = tl.x < vis.xMin ? (vis.xMin - tl.x) : (br.x > vis.xMax ? (vis.xMax - br.x) : 0f);
            float dy = tl.y < vis.yMin ? (vis.yMin - tl.y) : (br.y > vis.yMax ? (vis.yMax - br.y) : 0f);
            panelRt.anchoredPosition += new Vector2(dx, dy);

            // Registra el panel en el Watcher del Canvas para re-encajarlo al rotar/redimensionar.
            ViewportClampWatcher.Track(panelRt);
        }

    }

    // Re-encaja todos los paneles registrados tras un cambio de tamaño o rotación de la pantalla.
    // Ligero cuando la pantalla no cambia. Se añade dinámicamente desde ClampPanelToParent.
    public class ViewportClampWatcher : MonoBehaviour
    {
        // Paneles encajados que hay que re-encajar al cambiar la pantalla.
        private static readonly System.Collections.Generic.List<RectTransform> tracked = new System.Collections.Generic.List<RectTransform>();
        private int lastWidth = -1, lastHeight = -1;

        public static void Track(RectTransform panel)
        {
            if (panel == null) return;
            // The list is static and shared by every canvas. Destroyed panels stay in it until
            // ClampAll removes them.
            if (!tracked.Contains(panel)) tracked.Add(panel);
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            // One watcher per canvas, but each watcher's ClampAll re-clamps every tracked panel,
            // not only those on its own canvas.
            if (canvas != null && canvas.GetComponent<ViewportClampWatcher>() == null)
                canvas.gameObject.AddComponent<ViewportClampWatcher>();
        }

        public static void ClampAll()
        {
            // Iterating backwards keeps RemoveAt from skipping entries.
            for (int i = tracked.Count - 1; i >= 0; i--)
            {
                RectTransform rt = tracked[i];
                if (rt == null) { tracked.RemoveAt(i); continue; }
                DraggablePanel.ClampPanelToParent(rt);
            }
        }

        /// <summary>
        /// Resetting to -1 forces a full clamp on the first Update after enabling.
        /// </summary>
        private void OnEnable() { lastWidth = lastHeight = -1; }

        private void Update()
        {
            // Solo re-encaja cuando cambia el tamaño de la pantalla.
            if (Screen.width == lastWidth && Screen.height == lastHeight) return;
            lastWidth = Screen.width; lastHeight = Screen.height;
            ClampAll();
        }
    }


    // Global focus manager: tapping anywhere inside a panel raises it to the front of its
    // canvas. SetAsLastSibling reorders without rebuilding — cheap on mobile.
    public class WindowFocus : MonoBehaviour, IPointerDownHandler
    {
        // Paneles vivos, usados para detectar solapes entre paneles abiertos.
        private static readonly System.Collections.Generic.List<WindowFocus> live =
            new System.Collections.Generic.List<WindowFocus>();

        private RectTransform panelRt;
        private float nextFit;

        public RectTransform Panel { get { return panelRt; } }
        public void Setup(RectTransform panel) { panelRt = panel; }
        /// <summary>
        /// En móvil, re-encaja el panel abierto dentro del área visible cada medio segundo.
        /// </summary>
        private void Update()
        {
            // Unscaled time keeps the half-second refit running while timeScale is 0.
            if (panelRt == null || Time.unscaledTime < nextFit || !PhoneLayout.TouchPhone) return;
            nextFit = Time.unscaledTime + 0.5f;
            if (IsOpen) DraggablePanel.ClampPanelToParent(panelRt);
        }

        private void OnEnable()
        {
            if (!live.Contains(this)) live.Add(this);
            // Asegura el driver global que sube al frente el panel bajo cada pulsación.
            WindowFocus.FocusDriver.Ensure();
        }

        private void OnDestroy()
        {
            live.Remove(this);
            if (panelRt != null) dockBands.Remove(panelRt);
        }

        /// <summary>El panel está abierto: jerarquía activa y ningún CanvasGroup que lo oculte
        /// (alpha casi 0, o no interactivo y sin bloquear raycasts).</summary>
        public bool IsOpen
        {
            get
            {
                if (panelRt == null || !panelRt.gameObject.activeInHierarchy) return false;
                // Any CanvasGroup on the panel or on an ancestor can hide it.
                for (Transform t = panelRt; t != null; t = t.parent)
                {
                    var cg = t.GetComponent<CanvasGroup>();
                    if (cg != null && cg.alpha < 0.02f) return false;          // invisible
                    if (cg != null && !cg.interactable && !cg.blocksRaycasts) return false; // oculto
                }
                return true;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            RaiseToFront(panelRt);
        }

        public static void RaiseToFront(RectTransform panel)
        {
            if (panel == null) return;
            panel.SetAsLastSibling();
            // The window root may live inside nested mounts. Raise every ancestor too, so the
            // whole subtree ends up on top of its canvas children.
            Transform up = panel.parent;
            // Every ancestor up to the scene root becomes the last child of its own parent.
            while (up != null) { up.SetAsLastSibling(); up = up.parent; }
        }

        // Franja de cada panel: x = posición base, y = límite inferior, z = límite superior.
        private static readonly System.Collections.Generic.Dictionary<RectTransform, Vector3> dockBands =
            new System.Collections.Generic.Dictionary<RectTransform, Vector3>();

        /// <summary>Registra la franja del panel: posición X base y límites vertical inferior y superior.</summary>
        public static void RegisterBand(RectTransform panel, float baseX, float yMin, float yMax)
        {
            // Registering again replaces the earlier band.
            dockBands[panel] = new Vector3(baseX, yMin, yMax);
        }

        /// <summary>
        /// Colocación por HUECO: baja el panel hasta que no choque con lo ya abierto. Si se agota
        /// la altura (límite de su franja o borde inferior del parent), vuelve arriba y se desplaza
        /// en horizontal, como mucho dos veces.
        /// </summary>
        public static void AvoidOverlap(RectTransform panel)
        {
            if (panel == null || !(panel.parent is RectTransform parent)) return;
            Vector2 pos = panel.anchoredPosition;
            Vector2 original = pos;

            bool hasBand = dockBands.TryGetValue(panel, out Vector3 band);
            float bandDrop = hasBand ? band.y : float.MinValue;
            // The band's base X only reaches the panel if the loop below runs at least once.
            if (hasBand) pos.x = band.x;

            // A right-side pivot means the panel extends leftwards, so detours move it left.
            bool growLeft = panel.pivot.x > 0.5f;
            int detours = 0;
            // At most 12 steps of 52 units each (624 units in total) and two 44-unit side shifts.
            // On the third exhaustion the last applied position is kept.
            for (int guard = 0; guard < 12 && OverlapsAnyOpen(panel); guard++)
            {
                pos.y -= 52f;
                // This is tested against the position applied in the previous step, before the new
                // pos is assigned.
                bool heightExhausted = hasBand ? pos.y < bandDrop : BottomPastParent(panel, parent);
                if (heightExhausted)
                {
                    if (detours >= 2) break;
                    detours++;
                    pos.y = hasBand ? band.z : original.y;
                    pos.x += growLeft ? -44f : 44f;
                }
                panel.anchoredPosition = pos;
            }
        }

        /// <summary>¿El rect de este panel solapa el de algún otro panel vivo y abierto que cuelgue de otro parent?</summary>
        public static bool OverlapsAnyOpen(RectTransform self)
        {
            if (self == null) return false;
            var a = new Vector3[4];
            var b = new Vector3[4];
            self.GetWorldCorners(a);
            for (int i = live.Count - 1; i >= 0; i--)
            {
                WindowFocus o = live[i];
                if (o == null || o.panelRt == null || o.panelRt == self) continue;
                // Panels under the same parent, and closed panels, never count as overlapping.
                if (o.panelRt.parent == self.parent || !o.IsOpen) continue;
                o.panelRt.GetWorldCorners(b);
                // Comparison is in world space. The 2-unit tolerance means panels that only touch
                // at the edges do not count.
                if (a[0].x < b[2].x - 2f && a[2].x > b[0].x + 2f &&
                    a[0].y < b[2].y - 2f && a[2].y > b[0].y + 2f) return true;
            }
            return false;
        }

        /// <summary>El borde inferior del panel quedó por debajo del borde inferior del parent (con 4 unidades de margen).</summary>
        private static bool BottomPastParent(RectTransform panel, RectTransform parent)
        {
            var c = new Vector3[4];
            panel.GetWorldCorners(c);
            return parent.InverseTransformPoint(c[0]).y < parent.rect.yMin + 4f;
        }

        // Driver global: en cada pulsación (ratón o toque) sube al frente el panel bajo el puntero.
        private class FocusDriver : MonoBehaviour
        {
            private static FocusDriver instance;
            private readonly System.Collections.Generic.List<RaycastResult> hits =
                new System.Collections.Generic.List<RaycastResult>();

            public static void Ensure()
            {
                if (instance != null) return;
                var go = new GameObject("WindowFocusDriver");
                instance = go.AddComponent<FocusDriver>();
                // The driver survives scene loads, so Ensure creates it only once per run.
                DontDestroyOnLoad(go);
            }

            private void Update()
            {
                EventSystem es = EventSystem.current;
                if (es == null) return;
                PointerEventData press = CooledPress(es);
                if (press == null) return;
                hits.Clear();
                es.RaycastAll(press, hits);
                if (hits.Count == 0) return;
                // Only the first raycast result is used, and it is raised through its nearest
                // WindowFocus ancestor.
                WindowFocus wf = hits[0].gameObject.GetComponentInParent<WindowFocus>();
                if (wf != null) RaiseToFront(wf.panelRt);
            }

            private PointerEventData CooledPress(EventSystem es)
            {
                // The mouse is checked first. For touch, only the first touch's Began phase
                // counts.
                if (Input.GetMouseButtonDown(0))
                    return new PointerEventData(es) { position = Input.mousePosition };
                if (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began)
                    return new PointerEventData(es) { position = Input.GetTouch(0).position };
                return null;
            }
        }

    }
}
