using System;
using System.Reflection;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using NorsaVia.Room;
using NorsaVia.Chat;
using NorsaVia.Network;
using NorsaVia.Audio;
using NorsaVia.Furniture;
using NorsaVia.UI;
using NorsaVia.Player;
using NorsaVia.Progression;

namespace NorsaVia
{
    // Shared lookup for the scene singletons. Many UI and input scripts search
    // the scene for one of these. This caches the result, so repeated lookups
    // are a dictionary read instead of a scan through every object in the
    // scene. A cached object is dropped when it is destroyed or switched off,
    // so the code still sees what the scan would have found. A miss is only
    // remembered for a short while, so an object created later is still
    // picked up.
    public static class SceneFind
    {
        const float MissRetrySeconds = 0.25f;

        struct Entry { public UnityEngine.Object obj; public float retryAt; }
        static readonly System.Collections.Generic.Dictionary<Type, Entry> cache =
            new System.Collections.Generic.Dictionary<Type, Entry>();

        public static T First<T>() where T : UnityEngine.Object
        {
            Type key = typeof(T);
            Entry cached;
            if (cache.TryGetValue(key, out cached))
            {
                if (cached.obj != null && IsActive(cached.obj)) return (T)cached.obj;
                // No instance yet? It may have appeared since, so a failed
                // search is only retried a few times a second, which keeps the
                // common miss from becoming a scan on every call.
                if (cached.obj == null && Time.unscaledTime < cached.retryAt) return null;
            }
            UnityEngine.Object result = UnityEngine.Object.FindFirstObjectByType<T>();
            cache[key] = new Entry {
                obj = result,
                retryAt = result == null ? Time.unscaledTime + MissRetrySeconds : 0f
            };
            return (T)result;
        }

        // FindFirstObjectByType never returns anything switched off, and a
        // cached reference would, so check the state on every read.
        static bool IsActive(UnityEngine.Object o)
        {
            Component c = o as Component;
            if (c != null) return c.gameObject.activeInHierarchy;
            GameObject g = o as GameObject;
            return g == null || g.activeInHierarchy;
        }

        public static void Clear()
        {
            cache.Clear();
        }
    }

    public class SceneBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Runs before the scene loads. Keeps the simulation ticking while the
        /// window is in the background, sets a plain number format and creates
        /// the bootstrap object that builds the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            Application.runInBackground = true;
            // Every number the cafe writes out uses the same plain format,
            // whatever the machine's own language.
            CultureInfo plain = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentCulture = plain;
            CultureInfo.CurrentCulture = plain;
            GameObject go = new GameObject("SceneBootstrap");
            go.AddComponent<SceneBootstrap>();
            DontDestroyOnLoad(go);
        }

        void Start()
        {
            SetupScene();
        }

        void SetupScene()
        {
            // Camera
            SetupCamera();

            // Starfield behind the isometric room
            GameObject starfield = new GameObject("Starfield");
            starfield.AddComponent<Room.StarfieldBackground>();
            if (Room.GameGalaxy.Show(RoomLooks.Backdrop == "night"))
            {
                starfield.SetActive(false);
            }

            // Room manager
            GameObject roomGO = new GameObject("Room");
            RoomManager roomManager = roomGO.AddComponent<RoomManager>();
            // Attach sprite generator
            roomGO.AddComponent<TileSpriteGenerator>();

            // Ambient lighting overlay
            GameObject lightingGO = new GameObject("Lighting");
            lightingGO.AddComponent<AmbientLighting>();

            // Chat system
            GameObject chatGO = new GameObject("ChatSystem");
            ChatManager chatManager = chatGO.AddComponent<ChatManager>();

            // Music system
            GameObject musicGO = new GameObject("MusicManager");
            musicGO.AddComponent<MusicManager>();

            // Supabase client
            GameObject supabaseGO = new GameObject("SupabaseClient");
            supabaseGO.AddComponent<SupabaseClient>();

            // OpenAI client
            GameObject openaiGO = new GameObject("OpenAIClient");
            openaiGO.AddComponent<OpenAIClient>();

            // UI Canvas (screen space overlay, scaled with screen size)
            GameObject canvasGO = new GameObject("UICanvas");
            Canvas canvas = canvasGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1080, 675);
            scaler.matchWidthOrHeight = 0.5f;
            canvasGO.AddComponent<GraphicRaycaster>();

            // EventSystem - use reflection to add InputSystemUIInputModule if available,
            // otherwise fall back to StandaloneInputModule
            GameObject esGO = new GameObject("EventSystem");
            esGO.AddComponent<EventSystem>();
            Type inputModuleType = Type.GetType(
                "UnityEngine.InputSystem.UI.InputSystemUIInputModule, Unity.InputSystem");
            if (inputModuleType != null)
            {
                esGO.AddComponent(inputModuleType);
            }
            else
            {
                esGO.AddComponent<StandaloneInputModule>();
            }

            // Chat input UI
            GameObject chatInputGO = new GameObject("ChatUI", typeof(RectTransform));
            chatInputGO.transform.SetParent(canvasGO.transform, false);
            ChatInputUI chatInput = chatInputGO.AddComponent<ChatInputUI>();
            SetField(chatInput, "chatManager", chatManager);

            // Room info UI
            GameObject roomInfoGO = new GameObject("RoomInfoUI", typeof(RectTransform));
            roomInfoGO.transform.SetParent(canvasGO.transform, false);
            RoomInfoUI roomInfoUI = roomInfoGO.AddComponent<RoomInfoUI>();

            // Navigator UI
            GameObject navGO = new GameObject("NavigatorUI", typeof(RectTransform));
            navGO.transform.SetParent(canvasGO.transform, false);
            NavigatorUI navigatorUI = navGO.AddComponent<NavigatorUI>();

            // Inventory manager (before FurniturePlacement)
            GameObject invGO = new GameObject("InventoryManager");
            invGO.AddComponent<InventoryManager>();

            // Furniture placement system
            GameObject placementGO = new GameObject("FurniturePlacement");
            FurniturePlacement furniturePlacement = placementGO.AddComponent<FurniturePlacement>();
            furniturePlacement.SetRoomManager(roomManager);

            // Furniture context menu (right-click on furniture)
            GameObject ctxGO = new GameObject("FurnitureContextMenu", typeof(RectTransform));
            ctxGO.transform.SetParent(canvasGO.transform, false);
            FurnitureContextMenu ctxMenu = ctxGO.AddComponent<FurnitureContextMenu>();
            ctxMenu.SetPlacement(furniturePlacement);
            furniturePlacement.SetContextMenu(ctxMenu);

            // Inventory UI (bag panel)
            GameObject invUIGO = new GameObject("InventoryUI", typeof(RectTransform));
            invUIGO.transform.SetParent(canvasGO.transform, false);
            InventoryUI invUI = invUIGO.AddComponent<InventoryUI>();
            SetField(invUI, "furniturePlacement", furniturePlacement);

            // Auth manager
            GameObject authGO = new GameObject("AuthManager");
            authGO.AddComponent<AuthManager>();

            // Multiplayer manager
            GameObject mpGO = new GameObject("MultiplayerManager");
            MultiplayerManager mpManager = mpGO.AddComponent<MultiplayerManager>();
            SetField(mpManager, "supabase", supabaseGO.GetComponent<SupabaseClient>());
            SetField(mpManager, "chatManager", chatManager);
            mpManager.SetFurniturePlacement(furniturePlacement);
            mpManager.SetRoomManager(roomManager);

            // NPC Responder
            GameObject npcGO = new GameObject("NPCResponder");
            NPCResponder npcResponder = npcGO.AddComponent<NPCResponder>();
            mpManager.SetNPCResponder(npcResponder);

            // Friends system
            GameObject friendsGO = new GameObject("FriendsManager");
            friendsGO.AddComponent<FriendsManager>();

            // Trade system
            GameObject tradeGO = new GameObject("TradeManager");
            tradeGO.AddComponent<TradeManager>();

            // Friends UI
            GameObject friendsUIGO = new GameObject("FriendsUI", typeof(RectTransform));
            friendsUIGO.transform.SetParent(canvasGO.transform, false);
            friendsUIGO.AddComponent<FriendsUI>();

            // Emote picker UI
            GameObject emoteGO = new GameObject("EmotePickerUI", typeof(RectTransform));
            emoteGO.transform.SetParent(canvasGO.transform, false);
            emoteGO.AddComponent<EmotePickerUI>();

            // Guest Book UI
            GameObject guestBookGO = new GameObject("GuestBookUI", typeof(RectTransform));
            guestBookGO.transform.SetParent(canvasGO.transform, false);
            guestBookGO.AddComponent<GuestBookUI>();

            // News List UI
            GameObject newsGO = new GameObject("NewsListUI", typeof(RectTransform));
            newsGO.transform.SetParent(canvasGO.transform, false);
            newsGO.AddComponent<NewsListUI>();

            // Cafe Board UI
            GameObject boardGO = new GameObject("CafeBoardUI", typeof(RectTransform));
            boardGO.transform.SetParent(canvasGO.transform, false);
            boardGO.AddComponent<CafeBoardUI>();

            // Admin menu UI
            GameObject adminGO = new GameObject("AdminMenuUI", typeof(RectTransform));
            adminGO.transform.SetParent(canvasGO.transform, false);
            adminGO.AddComponent<AdminMenuUI>();

            // Survey card UI
            GameObject surveyGO = new GameObject("SurveyCardUI", typeof(RectTransform));
            surveyGO.transform.SetParent(canvasGO.transform, false);
            surveyGO.AddComponent<SurveyCardUI>();

            // Feedback room UI
            GameObject feedbackGO = new GameObject("FeedbackRoomUI", typeof(RectTransform));
            feedbackGO.transform.SetParent(canvasGO.transform, false);
            feedbackGO.AddComponent<FeedbackRoomUI>();

            // Gallery card UI
            GameObject galleryGO = new GameObject("GalleryCardUI", typeof(RectTransform));
            galleryGO.transform.SetParent(canvasGO.transform, false);
            galleryGO.AddComponent<GalleryCardUI>();

            // Project card UI
            GameObject projectGO = new GameObject("ProjectCardUI", typeof(RectTransform));
            projectGO.transform.SetParent(canvasGO.transform, false);
            projectGO.AddComponent<ProjectCardUI>();

            // Q&A board UI
            GameObject qaGO = new GameObject("QABoardUI", typeof(RectTransform));
            qaGO.transform.SetParent(canvasGO.transform, false);
            qaGO.AddComponent<QABoardUI>();

            // Display card UI
            GameObject displayGO = new GameObject("DisplayCardUI", typeof(RectTransform));
            displayGO.transform.SetParent(canvasGO.transform, false);
            displayGO.AddComponent<DisplayCardUI>();

            // Settings UI
            GameObject settingsGO = new GameObject("SettingsUI", typeof(RectTransform));
            settingsGO.transform.SetParent(canvasGO.transform, false);
            settingsGO.AddComponent<SettingsUI>();

            // Profile card UI
            GameObject profileGO = new GameObject("ProfileCardUI", typeof(RectTransform));
            profileGO.transform.SetParent(canvasGO.transform, false);
            profileGO.AddComponent<ProfileCardUI>();

            // Trade UI
            GameObject tradeUIGO = new GameObject("TradeUI", typeof(RectTransform));
            tradeUIGO.transform.SetParent(canvasGO.transform, false);
            tradeUIGO.AddComponent<TradeUI>();

            // Trade request notice
            GameObject tradeNoticeGO = new GameObject("TradeRequestNoticeUI", typeof(RectTransform));
            tradeNoticeGO.transform.SetParent(canvasGO.transform, false);
            tradeNoticeGO.AddComponent<TradeRequestNoticeUI>();

            // Player context menu (right-click on avatar)
            GameObject playerCtxGO = new GameObject("PlayerContextMenu", typeof(RectTransform));
            playerCtxGO.transform.SetParent(canvasGO.transform, false);
            playerCtxGO.AddComponent<PlayerContextMenu>();

            // Furniture info panel (hover on furniture)
            GameObject furnitureInfoGO = new GameObject("FurnitureInfoPanelUI", typeof(RectTransform));
            furnitureInfoGO.transform.SetParent(canvasGO.transform, false);
            furnitureInfoGO.AddComponent<FurnitureInfoPanelUI>();

            // Player info card (hover on avatar)
            GameObject playerInfoGO = new GameObject("PlayerInfoCardUI", typeof(RectTransform));
            playerInfoGO.transform.SetParent(canvasGO.transform, false);
            playerInfoGO.AddComponent<PlayerInfoCardUI>();

            // Away report card
            GameObject awayGO = new GameObject("AwayReportCardUI", typeof(RectTransform));
            awayGO.transform.SetParent(canvasGO.transform, false);
            awayGO.AddComponent<AwayReportCardUI>();

            // Focus timer pill
            GameObject focusGO = new GameObject("FocusPillUI", typeof(RectTransform));
            focusGO.transform.SetParent(canvasGO.transform, false);
            focusGO.AddComponent<FocusPillUI>();

            // Connection status pill
            GameObject netGO = new GameObject("NetStatusUI", typeof(RectTransform));
            netGO.transform.SetParent(canvasGO.transform, false);
            netGO.AddComponent<NetStatusUI>();

            // Since your last visit card
            GameObject sinceGO = new GameObject("SinceVisitCardUI", typeof(RectTransform));
            sinceGO.transform.SetParent(canvasGO.transform, false);
            sinceGO.AddComponent<SinceVisitCardUI>();

            // Visitor / guest book stats panel
            GameObject statsGO = new GameObject("RoomStatsPanelUI", typeof(RectTransform));
            statsGO.transform.SetParent(canvasGO.transform, false);
            statsGO.AddComponent<RoomStatsPanelUI>();

            // Self panel
            GameObject selfGO = new GameObject("SelfPanelUI", typeof(RectTransform));
            selfGO.transform.SetParent(canvasGO.transform, false);
            selfGO.AddComponent<SelfPanelUI>();

            // Gear button
            GameObject gearGO = new GameObject("GearButtonUI", typeof(RectTransform));
            gearGO.transform.SetParent(canvasGO.transform, false);
            gearGO.AddComponent<GearButtonUI>();

            // Music control UI
            GameObject musicUIGO = new GameObject("MusicControlUI", typeof(RectTransform));
            musicUIGO.transform.SetParent(canvasGO.transform, false);
            musicUIGO.AddComponent<MusicControlUI>();

            GameObject jukeboxUIGO = new GameObject("JukeboxUI", typeof(RectTransform));
            jukeboxUIGO.transform.SetParent(canvasGO.transform, false);
            jukeboxUIGO.AddComponent<JukeboxUI>();

            GameObject jukeboxGO = new GameObject("JukeboxManager");
            jukeboxGO.AddComponent<JukeboxManager>();

            // Room HUD and room menu
            GameObject roomHudGO = new GameObject("RoomHudUI", typeof(RectTransform));
            roomHudGO.transform.SetParent(canvasGO.transform, false);
            roomHudGO.AddComponent<RoomHudUI>();

            GameObject roomMenuGO = new GameObject("RoomMenuUI", typeof(RectTransform));
            roomMenuGO.transform.SetParent(canvasGO.transform, false);
            roomMenuGO.AddComponent<RoomMenuUI>();

            // Room vote panel
            GameObject roomVotesGO = new GameObject("RoomVotesUI", typeof(RectTransform));
            roomVotesGO.transform.SetParent(canvasGO.transform, false);
            roomVotesGO.AddComponent<RoomVotesUI>();

            // Room vote sign
            new GameObject("RoomVoteSign").AddComponent<RoomVoteSign>();

            // Placement hint
            GameObject placeHintGO = new GameObject("PlaceHintUI", typeof(RectTransform));
            placeHintGO.transform.SetParent(canvasGO.transform, false);
            placeHintGO.AddComponent<PlaceHintUI>();

            // Progression
            GameObject progressionGO = new GameObject("ProgressionManager");
            progressionGO.AddComponent<ProgressionManager>();

            // Toast notifications
            GameObject toastGO = new GameObject("ToastNotificationUI", typeof(RectTransform));
            toastGO.transform.SetParent(canvasGO.transform, false);
            toastGO.AddComponent<ToastNotificationUI>();

            // Bean shop and achievements surfaces
            GameObject beanShopGO = new GameObject("BeanShopUI", typeof(RectTransform));
            beanShopGO.transform.SetParent(canvasGO.transform, false);
            beanShopGO.AddComponent<BeanShopUI>();

            GameObject achieveGO = new GameObject("AchievementsUI", typeof(RectTransform));
            achieveGO.transform.SetParent(canvasGO.transform, false);
            achieveGO.AddComponent<AchievementsUI>();

            // Animation debug tool
            GameObject animTestGO = new GameObject("AnimationTestUI");
            animTestGO.AddComponent<AnimationTestUI>();

            // Performance test systems
            GameObject stressTestGO = new GameObject("NPCStressTest");
            stressTestGO.AddComponent<Testing.NPCStressTest>();

            GameObject meshAnalyzerGO = new GameObject("MeshAnalyzer");
            meshAnalyzerGO.AddComponent<Testing.MeshAnalyzer>();

            GameObject furnitureCalibratorGO = new GameObject("FurnitureCalibrator");
            furnitureCalibratorGO.AddComponent<Testing.FurnitureCalibrator>();

            GameObject furnitureMeasurerGO = new GameObject("FurnitureMeasurer");
            furnitureMeasurerGO.AddComponent<Testing.FurnitureMeasurer>();

            GameObject furnitureGridDebugGO = new GameObject("FurnitureGridDebug");
            furnitureGridDebugGO.AddComponent<FurnitureGridDebugUI>();
            new GameObject("BuilderModeUI").AddComponent<Testing.BuilderModeUI>();

            // Game manager
            GameObject gmGO = new GameObject("GameManager");
            GameManager gm = gmGO.AddComponent<GameManager>();
            SetField(gm, "roomManager", roomManager);
            SetField(gm, "chatManager", chatManager);
            SetField(gm, "chatInputUI", chatInput);
            SetField(gm, "navigatorUI", navigatorUI);
            SetField(gm, "furniturePlacement", furniturePlacement);
            SetField(gm, "multiplayerManager", mpManager);
            SetField(gm, "roomInfoUI", roomInfoUI);
        }

        void SetupCamera()
        {
            Camera cam = Camera.main;
            if (cam == null) return;

            IsometricCamera isoCam = cam.GetComponent<IsometricCamera>();
            if (isoCam != null) Destroy(isoCam);

            // Ensure 2D Renderer is used (not 3D)
            var camData = cam.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            if (camData != null)
            {
                camData.SetRenderer(1); // 0=Forward(3D), 1=2DRenderer
            }

            cam.gameObject.AddComponent<IsometricCamera>();
            cam.gameObject.AddComponent<RoomCursorController>();
        }

        static void SetField(object target, string fieldName, object value)
        {
            var field = target.GetType().GetField(fieldName,
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);
            if (field != null)
            {
                field.SetValue(target, value);
            }
            else
            {
                Debug.LogWarning($"[Bootstrap] Field '{fieldName}' not found on {target.GetType().Name}");
            }
        }
    }
}
