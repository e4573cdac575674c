using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using NorsaVia.Player;

namespace NorsaVia.Room
{
    /// <summary>
    /// Orthographic isometric camera. It follows the player character while pinned,
    /// frames multi-island rooms, lets the player pan by dragging and zoom with the
    /// wheel or keys, keeps its look point over the room floor, and softly breathes
    /// about its size so it never reads as perfectly frozen.
    /// </summary>
    public class IsometricCamera : MonoBehaviour
    {
        // Suppresses the next wheel zoom exactly once; cleared when consumed.
        public static bool ForceSuppressZoom;
        // True while the camera follows its target.
        public static bool Pinned = true;

        // Diagnostic: last raw pointer sample seen by the pan gate.
        public static string DiagLastRaw = "";

        // Test override for the event system; null uses EventSystem.current.
        public static EventSystem CurrentOverride;

        /// <summary>True while a selected multi-line input field lies under the pointer.</summary>
        public static bool IsPointerOverBlockingUI() {
            return IsBlockingEventSystem(CurrentOverride != null ? CurrentOverride : EventSystem.current);
        }

        /// <summary>Sets follow-pin and persists it. Global, PlayerPrefs-backed, not per-room.</summary>
        public static void SetPinned(bool v)
        {
            Pinned = v;
            PlayerPrefs.SetInt("camera_pin", v ? 1 : 0);
            PlayerPrefs.Save();
        }

        /// <summary>True when the given event system's selected object is a multi-line
        /// input field whose rect contains the mouse position.</summary>
        public static bool IsBlockingEventSystem(EventSystem es)
        {
            if (es == null) return false;
            GameObject sel = es.currentSelectedGameObject;
            TMP_InputField inp = sel != null ? sel.GetComponent<TMP_InputField>() : null;
            // Single-line fields do not claim the wheel, so zoom still works over them.
            if (inp == null || inp.lineType == TMP_InputField.LineType.SingleLine) return false;
            RectTransform rt = inp.transform as RectTransform;
            Canvas c = inp.GetComponentInParent<Canvas>();
            // Screen Space Overlay canvases need a null camera for the screen-point test.
            Camera cam = (c != null && c.renderMode != RenderMode.ScreenSpaceOverlay) ? c.worldCamera : null;
            return rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam);
        }

        /// <summary>
        /// False if any CanvasGroup on the transform or its ancestors is hidden or does
        /// not block raycasts.
        /// </summary>
        private static bool IsVisibleAndInteractive(Transform t)
        {
            for (Transform cur = t; cur != null; cur = cur.parent)
            {
                CanvasGroup g = cur.GetComponent<CanvasGroup>();
                // An alpha below 0.01 counts as hidden.
                if (g != null && (g.alpha < 0.01f || !g.blocksRaycasts))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>True when the wheel at this position belongs to UI: a blocking input
        /// field, a window's scrollable area, or a visible scroll rect.</summary>
        public static bool IsWheelBlocked(Vector2 mousePos)
        {
            if (IsPointerOverBlockingUI())
            {
                return true;
            }
            if (NorsaVia.UI.WindowInputGate.IsPointerOverScrollable(mousePos))
            {
                return true;
            }

            // Every ScrollRect in the scene is scanned on each call.
            ScrollRect[] scrollers = FindObjectsByType<ScrollRect>(FindObjectsSortMode.None);
            foreach (ScrollRect scroller in scrollers)
            {
                if (scroller == null || !scroller.isActiveAndEnabled)
                {
                    continue;
                }
                if (!IsVisibleAndInteractive(scroller.transform))
                {
                    continue;
                }
                // A scroll rect with both axes off does not claim the wheel.
                if (!scroller.vertical && !scroller.horizontal)
                {
                    continue;
                }

                Canvas canvas = scroller.GetComponentInParent<Canvas>();
                if (canvas == null) continue;
                Camera cam = (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    ? null
                    : canvas.worldCamera;

                // Without a viewport, the scroll rect's own rect is tested.
                RectTransform viewport = scroller.viewport != null
                    ? scroller.viewport
                    : scroller.transform as RectTransform;

                if (RectTransformUtility.RectangleContainsScreenPoint(viewport, mousePos, cam))
                {
                    return true;
                }
            }

            return false;
        }

        private float DragThreshold
        {
            get
            {
                if (!NorsaVia.UI.TouchInput.Active) return dragThreshold;
                // On touch the threshold is at least 6px times the pixel ratio; for example, a
                // ratio of 3 gives 18px.
                return Mathf.Max(dragThreshold, 6f * NorsaVia.UI.PhoneLayout.PixelRatio);
            }
        }

        public bool IsPanning => isPanning;
        public bool IsPointerDown => pointerDown;
        public bool CanPanPointer => canPanPointer;

        /// <summary>True if a pan drag should be allowed to start at this screen position.</summary>
        public bool CanBeginPanAt(Vector2 screenPosition)
        {
            return !NorsaVia.Player.PlayerController.guiBlocksInput
                && !NorsaVia.UI.WindowInputGate.IsPointerOverAnyWindow(screenPosition)
                && !NorsaVia.UI.TouchInput.OverUI(screenPosition)
                && ScreenToGroundPlane(screenPosition, out _);
        }

        public bool BeginPointerGesture(Vector2 screenPosition)
        {
            pointerStart = screenPosition;
            pointerDown = true;

            // The floor point under the press is captured here and held fixed for the whole pan.
            canPanPointer = CanBeginPanAt(screenPosition) && ScreenToGroundPlane(screenPosition, out panGrabbedPoint);
            isPanning = false;

            pressedOnUI = NorsaVia.UI.TouchInput.Active
                && NorsaVia.UI.TouchInput.BlocksRoom(screenPosition);
            longPressFired = false;
            // Long press is armed only for touch input, on a pannable press that is not over UI.
            longPressArmed = NorsaVia.UI.TouchInput.Active && canPanPointer && !pressedOnUI;
            pressTime = Time.unscaledTime;

            pointerClickCompleted = false;
            // Clearing the history lets the first sample of a new gesture through, even if it
            // equals the last sample of the previous gesture.
            lastPanPointer = null;
            prevPrevPanPointer = null;
            DiagFreshConsumed = 0;
            DiagGateBlocked = 0;
            DiagLastRaw = "";
            return canPanPointer;
        }

        /// <summary>Returns true if the gesture counts as a CLICK at <paramref name="screenPosition"/>.</summary>
        public bool CompletePointerGesture(Vector2 screenPosition)
        {
            // A press that panned, began on blocking touch UI, fired a long press, or moved past
            // the threshold is never a click.
            bool clickCandidate = pointerDown && !isPanning && !pressedOnUI && !longPressFired
                && Vector2.Distance(pointerStart, screenPosition) < DragThreshold;
            pointerClickCompleted = clickCandidate;
            completedClickPosition = screenPosition;
            pointerDown = false;
            canPanPointer = false;
            isPanning = false;
            return clickCandidate;
        }

        /// <summary>Per-frame drag evaluation; keeps the grabbed floor point under the cursor while panning.</summary>
        public void UpdatePointerGesture(Vector2 screenPosition)
        {
            if (!pointerDown || !canPanPointer) return;

            // The threshold is checked only until panning starts; after that, panning lasts until
            // the gesture completes.
            if (!isPanning && Vector2.Distance(pointerStart, screenPosition) >= DragThreshold)
            {
                // A drag that started on a chat bubble never pans the camera.
                if (!NorsaVia.Chat.ChatManager.PressedOnBubble)
                {
                    isPanning = true;
                    // Manual camera control parks follow-pin; Space re-arms it.
                    SetPinned(false);
                }
            }

            Vector3 groundPoint;
            if (isPanning && ScreenToGroundPlane(screenPosition, out groundPoint))
            {
                // Moving the look point by grabbed minus current brings the grabbed floor point
                // back under the cursor. For example, grabbing at (5,0,5) with the cursor now over
                // (6,0,5) shifts the look point by (-1,0,0).
                lookTarget += panGrabbedPoint - groundPoint;
            }
        }

        /// <summary>True if the current pointer position is close to the drag-start (i.e. the gesture counts as a
        /// click candidate), or if a drag-complete already classified this press as a click. Does not perform any
        /// action on its own.</summary>
        public bool IsPointerClickCandidate(Vector2 screenPosition)
        {
            // Once released, a query within 1px of the release point still counts as a click. This
            // holds until the next press resets the flag.
            if (pointerClickCompleted
                && Vector2.Distance(completedClickPosition, screenPosition) < 1f)
            {
                return true;
            }
            return pointerDown
                && !isPanning
                && !pressedOnUI
                && !longPressFired
                && Vector2.Distance(pointerStart, screenPosition) < DragThreshold;
        }
        [Header("Isometric Settings")]
        [SerializeField] private float orthographicSize = 4.5f;
        [SerializeField] private float pitch = 30f;
        [SerializeField] private float yaw = 135f;
        [SerializeField] private float distance = 30f;

        [Header("Follow")]
        [SerializeField] private float followSmoothing = 5f;

        [SerializeField] private float dragThreshold = 6f;

        [Header("Ambient")]
        [SerializeField] private float breathAmount = 0.02f;
        [SerializeField] private float breathSpeed = 0.3f;

        // Unscaled time when ctrl/cmd went down; -1 while not held.
        private float modifierDownSince = -1f;

        private Camera cam;
        private Transform followTarget;
        private Vector3 lookTarget;
        private float baseSize;

        // Screen position where the current pointer gesture began.
        private Vector2 pointerStart;

        private Vector3 panGrabbedPoint;     // world floor point captured at gesture start (screen-down position)

        private bool pointerDown;            // gesture currently in flight
        private bool canPanPointer;          // gesture began where a pan may start
        private bool isPanning;              // drag has exceeded the threshold (camera pan actively following)

        private Vector2? lastPanPointer;      // last consumed mouse sample, for pointer movement checks
        private Vector2? prevPrevPanPointer;  // the sample before that

        // Diagnostic counters: pointer samples accepted by the pan gate, and samples it blocked.
        public static int DiagFreshConsumed = 0;
        public static int DiagGateBlocked = 0;
        private bool pointerClickCompleted;  // last drag-complete decided this press was a click (not a pan)
        private Vector2 completedClickPosition;
        private bool pressedOnUI;
        // Touch long press: a press held ~0.5s without panning, started over the
        // ground, fires a move-click at the press point.
        private bool longPressArmed;
        private bool longPressFired;
        private float pressTime;

        private void Awake()
        {
            // The static pin is reset whenever a camera awakes, because statics outlive scene
            // loads.
            Pinned = true;

            cam = GetComponent<Camera>();

            if (cam == null)
            {
                cam = Camera.main;
            }

            if (cam == null)
            {
                // With no camera, LateUpdate does nothing and every ground projection returns
                // false.
                return;
            }

            cam.orthographic = true;
            cam.orthographicSize = orthographicSize;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 100f;
            cam.backgroundColor = new Color32(10, 15, 36, 255);

            baseSize = orthographicSize;

            transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            lookTarget = Vector3.zero;

            UpdateCameraPosition();
        }

        /// <summary>Sets the transform to follow and jumps the look point to it.</summary>
        public void SetFollowTarget(Transform target)
        {
            followTarget = target;
            if (target != null)
            {
                lookTarget = target.position;
                lastFollowPos = target.position;
            }
        }

        /// <summary>Wheel zoom at the current pointer position.</summary>
        /// <returns>True if the zoom was applied, false if blocked.</returns>
        public bool ApplyWheelZoom(float zoom)
        {
            return ApplyWheelZoomAt(zoom, WheelPointer());
        }

        /// <summary>Current mouse position, from the Input System when a mouse is present.</summary>
        private static Vector2 WheelPointer()
        {
            var ms = UnityEngine.InputSystem.Mouse.current;
            return ms == null ? (Vector2)Input.mousePosition : ms.position.ReadValue();
        }

        /// <summary>Pointer-explicit wheel zoom. When zooming in, or while unpinned, the
        /// floor point under the pointer stays fixed on screen and follow-pin is parked.</summary>
        public bool ApplyWheelZoomAt(float zoom, Vector2 pointer)
        {
            if (UnityEngine.Mathf.Abs(zoom) < 0.001f)
            {
                return false;
            }

            // This check comes after the zero-zoom return, so only a real zoom event consumes the
            // flag.
            if (ForceSuppressZoom)
            {
                ForceSuppressZoom = false;
                return false;
            }

            if (IsWheelBlocked(pointer))
            {
                return false;
            }

            float oldSize = baseSize;
            Vector3 anchor;
            // Zooming out while pinned does not pivot, so the follow target keeps the look point.
            bool pivot = (zoom > 0f || !Pinned)
                && ScreenToGroundPlane(pointer, out anchor);
            ApplyZoomDelta(zoom);

            // At a clamp limit the size does not change, so the look point stays put and
            // follow-pin is kept.
            if (pivot && !UnityEngine.Mathf.Approximately(oldSize, baseSize))
            {
                // The first call may be skipped by the short-circuit, so C# does not count anchor
                // as assigned until this call. This call still hits the pre-zoom point because the
                // ray has not changed.
                ScreenToGroundPlane(pointer, out anchor);
                float scale = baseSize / oldSize;
                // The camera has not moved and its orthographic size is unchanged yet, so the
                // floor point under the pointer scales about itself. The screen-to-world scale
                // follows the size, so the look point's offset from that anchor scales by the same
                // ratio. For example, zooming in from 4 to about 3.81 gives a scale of about
                // 0.952, and a look point 10 units from the anchor moves to about 9.52 units away.
                lookTarget = anchor + (lookTarget - anchor) * scale;
                if (Pinned)
                {
                    SetPinned(false);
                }
            }

            return true;
        }

        /// <summary>Clamped log zoom step shared by wheel and discrete zoom keys.</summary>
        private void ApplyZoomDelta(float zoom)
        {
            // A wheel tick of 0.1 gives step 1, which divides the size by 1.05. A positive zoom
            // shrinks the size, which zooms in. A key held at 60 fps gives 0.5/60*10, about 0.083,
            // a factor of about 1.004 per frame.
            float zoomStep = Mathf.Clamp(zoom * 10f, -1f, 1f);
            baseSize /= Mathf.Pow(1.05f, zoomStep);
            // The size stays between 1.5 and 12, or up to islandFitSize (at most 20) when that is
            // larger. At either limit the size stops changing.
            baseSize = Mathf.Clamp(baseSize, PanMarginCells, Mathf.Max(12f, islandFitSize));
        }

        private void LateUpdate()
        {
            if (cam == null)
            {
                return;
            }

            TrackPanInput();

            // Holding ctrl/cmd leaves the wheel to browser zoom for the first 2s of the hold.
            bool modHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                           || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            if (!modHeld)
            {
                modifierDownSince = -1f;
            }
            else if (modifierDownSince < 0f)
            {
                modifierDownSince = Time.unscaledTime;
            }
            // After 2s of holding the modifier, the wheel zooms the camera again. For example,
            // pressing ctrl at t=10 sends the wheel to the browser until t=12.
            bool allowBrowserZoom = modHeld && Time.unscaledTime - modifierDownSince < 2f;

            // Zoom in/out via mouse scroll wheel.
            float zoomPower = Input.GetAxis("Mouse ScrollWheel");
            if (Mathf.Abs(zoomPower) > 0.001f && !allowBrowserZoom)
            {
                ApplyWheelZoom(zoomPower);
            }

            // [ / ] discrete zoom while held.
            zoomPower = 0f;
            // Later checks overwrite earlier ones. ']' wins over '[', and '+'/'-' win over both.
            // Time.deltaTime is scaled, so time scale affects key zoom speed.
            if (Input.GetKey(KeyCode.LeftBracket))
            {
                zoomPower = -0.5f * Time.deltaTime;
            }
            if (Input.GetKey(KeyCode.RightBracket))
            {
                zoomPower = 0.5f * Time.deltaTime;
            }
            // + / - zoom only during the first 2s of a modifier hold.
            if (allowBrowserZoom)
            {
                if (Input.GetKey(KeyCode.Minus) || Input.GetKey(KeyCode.KeypadMinus))
                {
                    zoomPower = -0.5f * Time.deltaTime;
                }
                if (Input.GetKey(KeyCode.Equals) || Input.GetKey(KeyCode.KeypadPlus))
                {
                    zoomPower = 0.5f * Time.deltaTime;
                }
            }
            if (Mathf.Abs(zoomPower) > 0.001f)
            {
                ApplyZoomDelta(zoomPower);
            }

            // Space re-pins the camera to its follow target.
            if (Input.GetKeyDown(KeyCode.Space)
                && NorsaVia.UI.CafeCanvasUI.GameHotkeyAllowed
                && !Pinned)
            {
                SetPinned(true);
            }


            if (followTarget != null)
            {
                // A target that jumped more than 3 units snaps the look point to it.
                if ((followTarget.position - lastFollowPos).sqrMagnitude > 9f)
                {
                    lookTarget = followTarget.position;
                }

                // This must follow the jump check, or the check would always compare against the
                // current position.
                lastFollowPos = followTarget.position;
            }

            if (followTarget != null && Pinned)
            {
                // The factor is 5 * dt, about 8% of the gap per frame at 60 fps. Lerp clamps at 1,
                // so once dt exceeds 0.2 the look point snaps to the target.
                lookTarget = Vector3.Lerp(lookTarget, followTarget.position,
                    followSmoothing * Time.deltaTime);
            }

            // Framing runs before clamping, and clamping runs before positioning, so a recentred
            // look point is still kept over the floor.
            FrameIslandRoom();
            ClampLookToRoom();
            UpdateCameraPosition();

            // Only the rendered size breathes; baseSize stays fixed, so zoom and pivot math never
            // see the offset. Time.time is scaled time. The size swings ±0.02 with a period of
            // about 21s.
            float breathe = Mathf.Sin(Time.time * breathSpeed) * breathAmount;
            cam.orthographicSize = baseSize + breathe;
        }

        // Rooms with several islands are framed whole: on a new layout the camera fits
        // the room and centres on it, and stays centred while zoomed out to the fit.
        private void FrameIslandRoom()
        {
            if (roomForClamp == null)
            {
                roomForClamp = Object.FindFirstObjectByType<RoomManager>();
            }
            if (roomForClamp == null)
            {
                return;
            }

            // The fit is recomputed only when the layout instance changes. The same layout object
            // keeps its cached fit and the user's zoom.
            if (!ReferenceEquals(roomForClamp.Layout, framedLayout))
            {
                framedLayout = roomForClamp.Layout;
                // Single-island rooms get 0, which turns framing off. The fit is capped at 20.
                islandFitSize = roomForClamp.IslandCount > 1
                    ? Mathf.Min(20f, roomForClamp.FitViewSize(cam.aspect))
                    : 0f;
                if (islandFitSize > 0f)
                {
                    baseSize = islandFitSize;
                    lookTarget = roomForClamp.RoomCenter;
                }
            }

            // Within 3% of the fit size the view stays centred unless a pan is active. For
            // example, with a fit of 10, any size of 9.7 or more recentres.
            if (islandFitSize > 0f && baseSize >= islandFitSize * 0.97f && !isPanning)
            {
                lookTarget = roomForClamp.RoomCenter;
            }
        }

        // Drives the pointer gesture from the left or right mouse button.
        private void TrackPanInput()
        {
            // The left button has priority; the right button drives the gesture only while the
            // left is idle.
            int button = Input.GetMouseButton(0) || Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0)
                ? 0
                : Input.GetMouseButton(1) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonUp(1)
                    ? 1
                    : -1;
            if (button < 0)
            {
                return;
            }

            Vector2 pointer = Input.mousePosition;
            // The gesture begins before the long-press and move checks, so all of them can act on
            // a press in its first frame.
            if (Input.GetMouseButtonDown(button))
            {
                BeginPointerGesture(pointer);
            }

            // This fires at most once per press, after 0.5s of unscaled time. It disables panning,
            // so moving afterwards does not drag the camera.
            if (button == 0 && longPressArmed && pointerDown && !isPanning && Input.GetMouseButton(0)
                && !NorsaVia.Chat.ChatManager.StackDragActive
                && Time.unscaledTime - pressTime >= 0.5f)
            {
                longPressArmed = false;
                longPressFired = true;
                canPanPointer = false;
                NorsaVia.UI.TouchInput.Fire(pointerStart);
            }

            // Samples equal to either of the last two accepted ones are not re-applied to the
            // gesture.
            if (Input.GetMouseButton(button) && IsFreshPanPointer(pointer))
            {
                UpdatePointerGesture(pointer);
            }

            if (Input.GetMouseButtonUp(button) && pointerDown)
            {
                CompletePointerGesture(pointer);
            }
        }

        // Accepts a pointer sample only if it differs from the last two accepted samples.
        private bool IsFreshPanPointer(Vector2 pointer)
        {
            DiagLastRaw = pointer.ToString("F0");
            if (lastPanPointer.HasValue && pointer == lastPanPointer.Value)
            {
                DiagGateBlocked++;
                return false;
            }
            if (prevPrevPanPointer.HasValue && pointer == prevPrevPanPointer.Value)
            {
                DiagGateBlocked++;
                return false;
            }
            prevPrevPanPointer = lastPanPointer;
            lastPanPointer = pointer;
            DiagFreshConsumed++;
            return true;
        }

        private RoomManager roomForClamp;
        // Cache fit math per framed layout.
        private RoomLayout framedLayout;
        private float islandFitSize;
        private Vector3 lastFollowPos;

        // Diagnostic: disables ClampLookToRoom.
        public static bool DiagNoClamp;

        // Keeps the look point over the room floor plus a margin of PanMarginCells cells.
        private void ClampLookToRoom()
        {
            if (DiagNoClamp) return;
            if (roomForClamp == null)
            {
                roomForClamp = Object.FindFirstObjectByType<RoomManager>();
            }
            if (roomForClamp == null)
            {
                return;
            }

            float margin = PanMarginCells * roomForClamp.CellSize;
            Vector2 max = roomForClamp.FloorMax;

            // The floor is taken to start at 0. FloorMax.y bounds z. For example, with cell size 1
            // and FloorMax (10,8), x stays in [-1.5, 11.5] and z in [-1.5, 9.5].
            lookTarget.x = Mathf.Clamp(lookTarget.x, -margin, max.x + margin);
            lookTarget.z = Mathf.Clamp(lookTarget.z, -margin, max.y + margin);
        }

        // Pan slack in CELLS beyond the playfield; converted via RoomManager.CellSize.
        private const float PanMarginCells = 1.5f;
        // Upward lift of the look point, as a fraction of the view size.
        private const float ViewLiftFraction = 0.18f;
        private void UpdateCameraPosition()
        {
            // The position uses baseSize rather than the breathing size, so breathing never moves
            // the camera. For example, a size of 4.5 lifts the look point by 0.81.
            transform.position = lookTarget + Vector3.up * (baseSize * ViewLiftFraction) - transform.forward * distance;
        }
        // Projects a screen point onto the room floor when the room has levels,
        // otherwise onto the flat Y=0 ground plane.
        public bool ScreenToFloor(Vector2 screenPos, RoomManager room, out Vector3 worldPos)
        {
            if (room != null && room.HasLevels && cam != null)
            {
                return room.RayToFloor(cam.ScreenPointToRay(screenPos), out worldPos);
            }
            return ScreenToGroundPlane(screenPos, out worldPos);
        }

        /// <summary>Screen→flat Y=0 ground projection (no room logic).</summary>
        public bool ScreenToGroundPlane(Vector2 screenPos, out Vector3 worldPos)
        {
            worldPos = Vector3.zero;
            if (cam == null)
            {
                return false;
            }
            Ray ray = cam.ScreenPointToRay(screenPos);
            // A ray parallel to the ground never hits it.
            if (Mathf.Abs(ray.direction.y) < 0.0001f)
            {
                return false;
            }
            float t = -ray.origin.y / ray.direction.y;
            // A hit behind the ray origin is rejected.
            if (t < 0f)
            {
                return false;
            }
            worldPos = ray.origin + ray.direction * t;
            // The y value is forced to exactly 0, dropping float error from the intersection.
            worldPos.y = 0f;
            return true;
        }

    }
}
