/*
 * Exercises the game's UI helpers on a bare engine scene that EngineLoop advances one frame at a
 * time, with no full game started. Most tests build only what they need, such as a canvas, an
 * event system or a local backend server, and end with EngineLoop.Reset so the next test starts
 * from an empty scene. Tests that need the backend point the client at a local BackendServer
 * through a backend.json in a temporary streaming-assets folder, which is removed in finally. The
 * keyboard router tests swap in the router's mouse, event system, pointer target and event queue
 * through static overrides that must be cleared afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Backend;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Room;
using NorsaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;

namespace NorsaVia.Tests
{
    /// <summary>The UI's rules (dirty guard, guest gate, window gate, phone layout, hotkeys, the keyboard router) and the
    /// engine behaviour the game's code rests on, each through the game's own code.</summary>
    [Collection("Engine scene")]
    public class UiRuleTests
    {
        private static Canvas NewCanvas(string name = "UICanvas")
        {
            return new GameObject(name, typeof(RectTransform)).AddComponent<Canvas>();
        }

        private static void RunUntil(Func<bool> done)
        {
            // Frames run until done holds, capped at 600 frames (10 s at 60 frames a second). A
            // request that never answers therefore ends the loop, and the asserts after it fail
            // instead of hanging.
            for (int i = 0; i < 600 && !done(); i++) EngineLoop.RunFrame();
        }

        private static void Frames(int n)
        {
            // The tests count frames at 60 a second, so 12 frames are 0.2 s and 24 frames are 0.4
            // s.
            for (int i = 0; i < n; i++) EngineLoop.RunFrame();
        }

        private static string Texts(Component root)
        {
            // All text under root, hidden children included, one label per line, for Contains
            // checks.
            return string.Join("\n", root.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));
        }

        // ------------------------------------------------------------ engine behaviour, through the game's code

        [Fact]
        public void SceneFindDropsACachedObjectThatIsSwitchedOffOrDestroyed()
        {
            // SceneFind keeps its cache between lookups, so it is emptied at the start and again
            // at the end.
            SceneFind.Clear();
            var a = new GameObject("A").AddComponent<ButtonScaleFeedback>();
            Assert.Same(a, SceneFind.First<ButtonScaleFeedback>());
            var b = new GameObject("B").AddComponent<ButtonScaleFeedback>();

            // With A switched off, its cached hit is no longer valid, so the lookup moves on to B.
            a.gameObject.SetActive(false);
            Assert.Same(b, SceneFind.First<ButtonScaleFeedback>());

            a.gameObject.SetActive(true);
            Object.Destroy(b.gameObject);
            // Destroy takes effect only at the end of the frame, so a frame runs before B is gone
            // and A is found again.
            EngineLoop.RunFrame();
            Assert.Same(a, SceneFind.First<ButtonScaleFeedback>());
            SceneFind.Clear();
            EngineLoop.Reset();
        }

        [Fact]
        public void SceneFindRemembersAMissForAQuarterSecondOfGameTime()
        {
            SceneFind.Clear();
            EngineLoop.RunFrame();
            Assert.Null(SceneFind.First<ButtonScaleFeedback>());
            var late = new GameObject("Late").AddComponent<ButtonScaleFeedback>();

            // The miss from the first lookup is remembered, so 12 frames (0.2 s) later the new
            // object is still not found.
            Frames(12); // 0.2 s
            Assert.Null(SceneFind.First<ButtonScaleFeedback>());
            // Four more frames bring game time to about 0.27 s, past the 0.25 s a miss is kept, so
            // the object is now found.
            Frames(4); // past 0.25 s
            Assert.Same(late, SceneFind.First<ButtonScaleFeedback>());
            SceneFind.Clear();
            EngineLoop.Reset();
        }

        [Fact]
        public void ASecondKeyboardRouterDestroysItselfAtTheEndOfTheFrameAndTheFirstOneStays()
        {
            KeyboardEventRouter first = KeyboardEventRouter.Ensure();
            var second = new GameObject("Second router").AddComponent<KeyboardEventRouter>();

            Assert.True(second != null, "Destroy waits for the end of the frame");
            // At the end of the frame the second router has removed itself, and Ensure still
            // returns the first.
            EngineLoop.RunFrame();
            Assert.True(second == null);
            Assert.Same(first, KeyboardEventRouter.Ensure());

            // Once the first router is destroyed, Ensure must build a new one rather than return
            // the destroyed one.
            Object.Destroy(first.gameObject);
            EngineLoop.RunFrame();
            KeyboardEventRouter again = KeyboardEventRouter.Ensure(); // OnDestroy let go of the old one
            Assert.True(again != null);
            Assert.NotSame(first, again);
            EngineLoop.Reset();
        }

        [Fact]
        public void AHintDismissesItselfAfterItsSecondsOfGameTime()
        {
            NewCanvas();
            // The hint is shown for 1 second; the alpha of the tooltip panel's CanvasGroup shows
            // whether it is up.
            UITooltipPanel.ShowHint("Saved", new Vector2(200f, 200f), 1f);
            CanvasGroup group = UITooltipPanel.Instance.GetComponent<CanvasGroup>();

            Frames(55); // 0.92 s
            Assert.Equal(1f, group.alpha);
            Frames(15); // 1.17 s: hidden at 1 s, faded out over 0.08 s
            Assert.Equal(0f, group.alpha);
            EngineLoop.Reset();
        }

        [Fact]
        public void AProfileRowKeepsItsArrayAndFieldDefaultsAndWritesNoProperties()
        {
            ProfileData admin = JsonUtility.FromJson<ProfileData>("{\"id\":\"7\",\"user_id\":\"u1\",\"display_name\":\"Ana\","
                + "\"open_to\":[\"chat\",\"collab\"],\"role\":\"admin\",\"created_at\":\"2024-01-01\",\"meta\":{\"a\":[1,2]},\"IsAdmin\":false}");
            Assert.Equal(new[] { "chat", "collab" }, admin.open_to);
            Assert.True(admin.ShowsAdminBadge, "a row without show_admin_badge keeps the field's default");
            // An explicit false for show_admin_badge hides the badge, even for an admin role.
            Assert.False(JsonUtility.FromJson<ProfileData>("{\"role\":\"admin\",\"show_admin_badge\":false}").ShowsAdminBadge);

            // JsonUtility writes serialized fields only, so properties such as IsAdmin and
            // IsOpenForWorkToday never appear, even though the input carried an IsAdmin key.
            string json = JsonUtility.ToJson(admin);
            Assert.Contains("\"open_to\":[\"chat\",\"collab\"]", json);
            Assert.DoesNotContain("IsAdmin", json);
            Assert.DoesNotContain("IsOpenForWorkToday", json);
        }

        [Fact]
        public void ARefusedSignInAndAnUnreachableServerBothEndInOnError()
        {
            string folder = NewFolder();
            // Port 0 lets the system pick a free port, and server.Url reports the one chosen. The
            // async start runs on the thread pool and is waited on, because the test is
            // synchronous.
            BackendServer server = Task.Run(() => BackendServer.StartAsync("http://127.0.0.1:0")).GetAwaiter().GetResult();
            try
            {
                // backend.json is written before the client is created, which then sends its
                // requests to the local server.
                PointAt(folder, server.Url);
                var client = new GameObject("SupabaseClient").AddComponent<SupabaseClient>();
                string error = null;
                bool signedIn = false;
                client.SignInWithEmail("nobody@example.com", "wrong-password", _ => signedIn = true, e => error = e);
                RunUntil(() => error != null || signedIn);
                Assert.False(signedIn);
                // A refusal from the server ends in onError with the HTTP status in the text, a
                // 4xx here.
                Assert.Contains("| HTTP 4", error);
                Assert.False(client.IsAuthenticated);
                Object.DestroyImmediate(client.gameObject);

                // No server listens on port 1 of the loopback address, so the request gets no HTTP
                // status and the error reports HTTP 0.
                PointAt(folder, "http://127.0.0.1:1");
                client = new GameObject("SupabaseClient").AddComponent<SupabaseClient>();
                error = null;
                client.SignInWithEmail("nobody@example.com", "wrong-password", _ => signedIn = true, e => error = e);
                RunUntil(() => error != null || signedIn);
                Assert.False(signedIn);
                Assert.Contains("| HTTP 0", error);
                Assert.False(error.StartsWith(" |", StringComparison.Ordinal), "the request's own error text leads: " + error);
            }
            finally
            {
                EndFolder(folder);
                // DisposeAsync stops the server; like the start, it is run on the pool and waited
                // on.
                Task.Run(() => server.DisposeAsync().AsTask()).GetAwaiter().GetResult();
            }
        }

        [Fact]
        public void AGuestIsAskedToRegisterAndStaysAGuestAfterARestart()
        {
            string folder = NewFolder();
            BackendServer server = Task.Run(() => BackendServer.StartAsync("http://127.0.0.1:0")).GetAwaiter().GetResult();
            try
            {
                PointAt(folder, server.Url);
                NewCanvas();
                var client = new GameObject("SupabaseClient").AddComponent<SupabaseClient>();
                // Before any sign-in there is no guest, so Block lets the action through and shows
                // no dialog.
                Assert.False(GuestGate.Block("save rooms"));
                Assert.False(MiniDialog.IsOpen);

                bool done = false;
                string error = null;
                client.SignInAnonymously(() => done = true, e => error = e);
                RunUntil(() => done || error != null);
                Assert.Null(error);
                // A guest is blocked, and a MiniDialog opens that names the blocked action.
                Assert.True(GuestGate.Block("save rooms"));
                Assert.True(MiniDialog.IsOpen);
                Assert.Contains("A free account lets you save rooms.", Texts(Object.FindFirstObjectByType<MiniDialog>()));

                // A restart: the scene and the prefs in memory go; the saved session is restored from the file.
                EngineLoop.Reset();
                new GameObject("SupabaseClient").AddComponent<SupabaseClient>();
                new GameObject("AuthManager").AddComponent<AuthManager>();
                // Two frames let the new client and AuthManager restore the saved session from the
                // persistent folder.
                Frames(2);
                Assert.True(SupabaseClient.Instance.IsAuthenticated);
                Assert.True(GuestGate.IsGuest);
            }
            finally
            {
                EndFolder(folder);
                Task.Run(() => server.DisposeAsync().AsTask()).GetAwaiter().GetResult();
            }
        }

        private static string NewFolder()
        {
            // Each test gets its own temporary folder, so a saved session or backend.json from one
            // test cannot reach another.
            string folder = Path.Combine(Path.GetTempPath(), "norsavia-uirules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "StreamingAssets"));
            Application.streamingAssetsPath = Path.Combine(folder, "StreamingAssets");
            Application.persistentDataPath = Path.Combine(folder, "persistent");
            EngineLoop.Reset(); // prefs read from the new folder
            return folder;
        }

        private static void PointAt(string folder, string url)
        {
            File.WriteAllText(Path.Combine(folder, "StreamingAssets", "backend.json"),
                "{\"supabaseUrl\":\"" + url + "\",\"anonKey\":\"local-anon-key\",\"liveUrl\":\"\",\"siteUrl\":\"" + url + "\"}");
        }

        private static void EndFolder(string folder)
        {
            // The scene is reset before the paths are cleared and again after, so the next test
            // has neither this test's scene nor its folder.
            EngineLoop.Reset();
            Application.streamingAssetsPath = null;
            Application.persistentDataPath = null;
            EngineLoop.Reset();
            try
            {
                // Deletion can fail with an IOException while a file is still held; the folder is
                // then left behind instead of failing the test.
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }

        // ------------------------------------------------------------ UI rules

        [Fact]
        public void ACleanEditorClosesAtOnceAndADirtyOneAsksFirst()
        {
            var player = new UnityPlayer.Player(TextWriter.Null);
            NewCanvas();
            int closed = 0, kept = 0;

            // A clean editor (dirty false) closes at once: onClose runs and no prompt opens.
            DiscardGuard.Ask(false, () => closed++, () => kept++);
            Assert.Equal(1, closed);
            Assert.False(MiniDialog.IsOpen);

            // A dirty editor opens a prompt and waits. Keep editing runs the keep callback,
            // Discard runs the close callback, and either choice closes the prompt.
            DiscardGuard.Ask(true, () => closed++, () => kept++);
            Assert.True(MiniDialog.IsOpen);
            Assert.Equal(1, closed);
            player.Run("click \"Keep editing\"");
            Assert.Equal((1, 1), (closed, kept));
            Assert.False(MiniDialog.IsOpen);

            DiscardGuard.Ask(true, () => closed++, () => kept++);
            player.Run("click Discard");
            Assert.Equal((2, 1), (closed, kept));
            EngineLoop.Reset();
        }

        [Fact]
        public void TheEscapeThatDismissedThePromptDoesNotAlsoCloseTheEditor()
        {
            NewCanvas();
            int closed = 0;
            // The prompt is opened and then closed in the same frame, as an Escape press would
            // close it.
            DiscardGuard.Ask(true, () => closed++);
            MiniDialog.CloseCurrent(); // Escape closed the prompt this frame

            // An Escape ask in the same frame as that close is swallowed, opening no prompt and
            // closing nothing, so one key press does not also close the editor.
            DiscardGuard.Ask(true, () => closed++, fromEscape: true);
            Assert.False(MiniDialog.IsOpen);
            // After a frame has passed, the next Escape prompts again.
            EngineLoop.RunFrame();
            DiscardGuard.Ask(true, () => closed++, fromEscape: true);
            Assert.True(MiniDialog.IsOpen, "a later Escape asks again");
            Assert.Equal(0, closed);
            EngineLoop.Reset();
        }

        [Fact]
        public void WithNowhereToShowThePromptADirtyEditorClosesLikeAClean()
        {
            // After Reset there is no canvas to show the prompt on, so the dirty editor is closed
            // straight away.
            EngineLoop.Reset();
            int closed = 0;
            DiscardGuard.Ask(true, () => closed++);
            Assert.Equal(1, closed);
        }

        [Fact]
        public void ARegisteredPanelIsAskedAndDiscardedItsOwnWayOthersFallBack()
        {
            NewCanvas();
            bool dirty = true;
            int discarded = 0, fallback = 0, closed = 0;
            // The id is registered with its own dirty check and discard action, and Ask, Discard
            // and IsDirty look it up by that id.
            DiscardGuard.Register("uirules-editor", () => dirty, () => discarded++);

            DiscardGuard.Ask("uirules-editor", () => closed++);
            Assert.True(MiniDialog.IsOpen);
            MiniDialog.CloseCurrent();
            dirty = false;
            // The registered check now reports clean, so Ask closes at once.
            DiscardGuard.Ask("uirules-editor", () => closed++);
            Assert.Equal(1, closed);

            DiscardGuard.Discard("uirules-editor", () => fallback++);
            // An unregistered id falls back to the action passed in and counts as clean.
            DiscardGuard.Discard("uirules-unregistered", () => fallback++);
            Assert.Equal((1, 1), (discarded, fallback));
            Assert.False(DiscardGuard.IsDirty("uirules-unregistered"));
            EngineLoop.Reset();
        }

        [Fact]
        public void OnlyAVisibleWindowOfSomeSizeBlocksTheWorldUnderIt()
        {
            WindowInputGate.Clear();
            var inside = new Vector2(150f, 150f);
            // Each window reports its rect and whether it is visible, and only a visible window's
            // rect blocks the pointer.
            WindowInputGate.Report("inventory", new Rect(100f, 100f, 200f, 200f), true);
            Assert.True(WindowInputGate.IsPointerOverAnyWindow(inside));
            Assert.False(WindowInputGate.IsPointerOverAnyWindow(new Vector2(50f, 50f)));

            WindowInputGate.Report("inventory", new Rect(100f, 100f, 200f, 200f), false);
            Assert.False(WindowInputGate.IsPointerOverAnyWindow(inside));
            // A rect 1 unit wide counts as no window, so even when reported visible it leaves
            // AnyVisible false.
            WindowInputGate.Report("collapsed", new Rect(100f, 100f, 1f, 200f), true);
            Assert.False(WindowInputGate.AnyVisible);
            WindowInputGate.Clear();
        }

        [Fact]
        public void AWindowCanBeIgnoredByPrefixAndScrollAreasAreKeptApart()
        {
            WindowInputGate.Clear();
            var p = new Vector2(150f, 150f);
            WindowInputGate.Report("shop/list", new Rect(100f, 100f, 200f, 200f), true);
            // Windows whose id starts with the given prefix are skipped, so shop/list is ignored
            // for shop but counts for inventory.
            Assert.False(WindowInputGate.IsPointOverWindowExcept(p, "shop"));
            Assert.True(WindowInputGate.IsPointOverWindowExcept(p, "inventory"));

            // Scroll areas are tracked separately from windows, so the window report alone does
            // not make the point scrollable.
            Assert.False(WindowInputGate.IsPointerOverScrollable(p));
            WindowInputGate.ReportScrollable("shop/list", new Rect(100f, 100f, 200f, 200f), true);
            Assert.True(WindowInputGate.IsPointerOverScrollable(p));
            WindowInputGate.ReportScrollable("shop/list", new Rect(100f, 100f, 200f, 200f), false);
            Assert.False(WindowInputGate.IsPointerOverScrollable(p));
            WindowInputGate.Clear();
        }

        [Fact]
        public void AFullHdScreenKeepsTheWindowsAtTheirSizeButFontsNeverGoBelowEight()
        {
            // On a screen 1080 pixels high the factor is 1, so rects come back unchanged, yet
            // fonts still have a floor of 8 and 5 becomes 8.
            Assert.Equal(1080, Screen.height);
            Assert.Equal(1f, UIScale.Factor);
            Assert.Equal(new Rect(10f, 20f, 300f, 40f), UIScale.ScaledRect(10f, 20f, 300f, 40f));
            Assert.Equal(14, UIScale.Font(14));
            Assert.Equal(8, UIScale.Font(5));
        }

        [Fact]
        public void TopRightSlotsStepLeftAndADropdownIsPulledBackOnScreen()
        {
            // Slots step left from the right edge by the 36-unit button plus 8, so 44 per slot, or
            // 42 when the flag is set. Slot 2 gives -(14 + 88) = -102, or -(14 + 84) = -98.
            Assert.Equal(-14f, PhoneLayout.TopRightX(0, 36f, false));
            Assert.Equal(-(14f + 2 * 44f), PhoneLayout.TopRightX(2, 36f, false));
            Assert.Equal(-(14f + 2 * 42f), PhoneLayout.TopRightX(2, 36f, true));

            // A dropdown starts at its slot's x. Slot 3 is at -146, but a 300-wide dropdown on a
            // 400 screen moves to -92 so its far edge stays 8 from the left; a 500-wide one is
            // held at 0.
            Assert.Equal(-14f, PhoneLayout.DropdownX(0, 36f, false, 300f, 1000f));
            Assert.Equal(-92f, PhoneLayout.DropdownX(3, 36f, false, 300f, 400f)); // far edge kept 8 from the left
            Assert.Equal(0f, PhoneLayout.DropdownX(3, 36f, false, 500f, 400f)); // never past the right edge
        }

        [Fact]
        public void ATopRightButtonIsScaledFromItsAnchoredWidthOnANarrowCanvasAndTheCanvasIsFoundAgainWhenReplaced()
        {
            Canvas canvas = NewCanvas();
            canvas.scaleFactor = 2.5f; // 1920 / 2.5 = 768 canvas units wide: compact
            var holder = new GameObject("TopBar", typeof(RectTransform)).GetComponent<RectTransform>();
            holder.SetParent(canvas.transform, false);
            holder.sizeDelta = new Vector2(200f, 100f);
            var button = new GameObject("Menu", typeof(RectTransform)).GetComponent<RectTransform>();
            button.SetParent(holder, false);
            button.anchorMin = Vector2.zero;
            button.anchorMax = new Vector2(0.25f, 1f);
            button.sizeDelta = Vector2.zero; // 50 wide from its anchors

            // On the narrow canvas, slot 1 scales the 50-wide button to 36 (a factor of 0.72) and
            // places it at -(14 + 42) = -56, using the 42 step.
            PhoneLayout.PlaceTopRight(button, 1);
            Assert.Equal(36f / 50f, button.localScale.x, 4);
            Assert.Equal(new Vector2(-56f, -14f), button.anchoredPosition);

            // With the first canvas destroyed, PlaceTopRight must find the new wide canvas, keep
            // the scale at 1 and step by 44: -(14 + 44) = -58.
            Object.DestroyImmediate(canvas.gameObject);
            Canvas wide = NewCanvas();
            wide.scaleFactor = 1f;
            var other = new GameObject("Menu", typeof(RectTransform)).GetComponent<RectTransform>();
            other.SetParent(wide.transform, false);
            PhoneLayout.PlaceTopRight(other, 1);
            Assert.Equal(1f, other.localScale.x);
            Assert.Equal(new Vector2(-58f, -14f), other.anchoredPosition);
            EngineLoop.Reset();
        }

        [Fact]
        public void TheCameraHotkeyIsIgnoredWhileTyping()
        {
            string folder = NewFolder();
            try
            {
                var player = new UnityPlayer.Player(TextWriter.Null);
                EventSystem es = new GameObject("EventSystem").AddComponent<EventSystem>();
                Canvas canvas = NewCanvas();
                GlassKit.InputField(canvas.transform, "Room name");
                var cam = new GameObject("Main Camera");
                cam.AddComponent<Camera>();
                cam.AddComponent<IsometricCamera>();
                // A frame lets the camera start before its pinned state is set.
                EngineLoop.RunFrame();
                IsometricCamera.SetPinned(false);

                // Typing leaves the field selected, so game hotkeys are blocked and Space does not
                // pin the camera.
                player.Run("type \"Room name\" hi");
                Assert.False(CafeCanvasUI.GameHotkeyAllowed);
                player.Run("key Space");
                Assert.False(IsometricCamera.Pinned);

                // Once the selection is cleared, Space reaches the camera hotkey and pins it.
                es.SetSelectedGameObject(null);
                Assert.True(CafeCanvasUI.GameHotkeyAllowed);
                player.Run("key Space");
                Assert.True(IsometricCamera.Pinned);
            }
            finally
            {
                EndFolder(folder);
            }
        }

        [Fact]
        public void KeysTypedOnTheClickThatFocusesAFieldReachItOnceItHasFocus()
        {
            TMP_InputField field = ArmRouter("hi");
            try
            {
                KeyboardEventRouter router = KeyboardEventRouter.Ensure();
                // The mouse press is taken on this tick while the field has no focus, so the typed
                // keys are held rather than delivered.
                router.Tick();
                Assert.Equal("", field.text);
                field.ActivateInputField();
                // Once the field has focus, the held keys are delivered to it.
                router.Tick();
                Assert.Equal("hi", field.text);
            }
            finally
            {
                DisarmRouter();
            }
        }

        [Fact]
        public void KeysHeldLongerThanTheirExpiryAreDropped()
        {
            TMP_InputField field = ArmRouter("hi");
            try
            {
                KeyboardEventRouter router = KeyboardEventRouter.Ensure();
                router.Tick();
                // 24 frames (0.4 s) outlast the held keys, so they are dropped before the field
                // gets focus.
                Frames(24); // 0.4 s
                field.ActivateInputField();
                router.Tick();
                Assert.Equal("", field.text);
            }
            finally
            {
                DisarmRouter();
            }
        }

        private static TMP_InputField ArmRouter(string typed)
        {
            EventSystem es = new GameObject("EventSystem").AddComponent<EventSystem>();
            TMP_InputField field = GlassKit.InputField(NewCanvas().transform, "Note").input;
            // The mouse reports a single press, on its first call only, aimed at the field; the
            // typed characters are then handed out one KeyDown event at a time, and null once none
            // are left.
            int presses = 1;
            var keys = new Queue<Event>(typed.Select(c => new Event { type = EventType.KeyDown, character = c }));
            KeyboardEventRouter.MouseButtonDownOverride = () => presses-- > 0;
            KeyboardEventRouter.EventSystemOverride = es;
            KeyboardEventRouter.PointerTargetOverride = (s, pos) => field;
            KeyboardEventRouter.NextEventOverride = () => keys.Count > 0 ? keys.Dequeue() : null;
            return field;
        }

        private static void DisarmRouter()
        {
            // The overrides are static and would outlive the test, so they are cleared here.
            KeyboardEventRouter.MouseButtonDownOverride = null;
            KeyboardEventRouter.EventSystemOverride = null;
            KeyboardEventRouter.PointerTargetOverride = null;
            KeyboardEventRouter.NextEventOverride = null;
            EngineLoop.Reset();
        }

        [Fact]
        public void AGreyedMoveButtonOnSomeoneElsesPieceDoesNothingWhenClicked()
        {
            var player = new UnityPlayer.Player(TextWriter.Null);
            Canvas canvas = NewCanvas();
            var panelGo = new GameObject("FurnitureInfoPanelUI", typeof(RectTransform));
            panelGo.transform.SetParent(canvas.transform, false);
            var panel = panelGo.AddComponent<FurnitureInfoPanelUI>();
            EngineLoop.RunFrame();
            var piece = new GameObject("Plant").AddComponent<FurnitureObject>();
            // The piece is marked as placed by another user, so its info card shows the move
            // button greyed and labelled Placed by someone else.
            piece.Initialize(new FurnitureData("uirules_plant", "Plant", default(FurnitureCategory), 1, 1, 0.5f, Color.green), Vector2Int.zero);
            piece.PlacedBy = "someone-else";
            panel.ShowFor(piece);
            Assert.True(panel.IsOpen);
            Assert.False(panel.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == "Placed by someone else").interactable);

            // The click must find the button and do nothing, leaving the card open.
            string said = player.Run("click \"Placed by someone else\"");
            Assert.DoesNotContain("not found", said);
            Assert.True(panel.IsOpen, "the greyed Move would have closed the card");
            EngineLoop.Reset();
        }
    }
}
