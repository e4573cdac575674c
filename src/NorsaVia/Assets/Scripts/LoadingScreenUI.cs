/*
 * Covers loading waits with a full-screen overlay whose lifecycle runs through Mode. Begin creates
 * the single instance on demand and starts a wait. Each frame, Update reads GameManager readiness,
 * reveals the cover after a grace period, eases a progress bar toward a staged target, and fades
 * out once the room is ready and the cover has been seen long enough. Each showing picks one
 * scene; the pet, avatar and jukebox scenes pose models on a Stage, an off-world camera and light
 * that render one layer into a texture, and LateUpdate draws it after the scene's Tick. TryHandle
 * maps named tool hooks onto the same instance, and Export, with its group commands, renders
 * models through Stage to base64 PNG without the live cover.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NorsaVia.Character;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Pets;
using NorsaVia.Room;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    // One cover for every wait. It stays unseen for a grace period, then shows a small scene or a
    // tip over a progress bar, and lifts once the room has joined and its furniture is in.
    public class LoadingScreenUI : MonoBehaviour
    {
        /// <summary>
        /// Off watches nothing. Pending is a wait still inside its grace period, with the cover
        /// hidden. Shown is visible and fading in. Out is fading away with clicks passing through.
        /// Page hands progress to the page's cover. IsActive counts every mode but Off, so a
        /// Pending wait already reports active.
        /// </summary>
        private enum Mode { Off, Pending, Shown, Out, Page }

        /// <summary>
        /// Timings are in unscaled seconds. A cover that appears stays at least MinShown, even if
        /// the room is ready sooner. It fades in over FadeIn and out over FadeOut, and the two
        /// timeouts end a boot or a join wait whatever the readiness flags say.
        /// </summary>
        private const float MinShown = 0.6f;
        private const float FadeIn = 0.28f;
        private const float FadeOut = 0.4f;
        private const float BootTimeout = 20f;
        private const float JoinTimeout = 25f;
        /// <summary>
        /// The stage layer. Stage cameras and lights use a culling mask of int.MinValue, which has
        /// only bit 31 set, so they see only objects moved onto this layer by Stage.SetLayer.
        /// </summary>
        private const int Layer = 31;

        /// <summary>
        /// The single live cover, created by Ensure. grpStage is static and separate from it, so
        /// the group export commands work even when no cover exists.
        /// </summary>
        private static LoadingScreenUI inst;
        private static Stage grpStage;

        private Mode mode = Mode.Off;
        private float beganAt;       // unscaled time the current wait began
        private float graceSeconds;  // stay unseen until this much of the wait has elapsed
        /// <summary>
        /// shownAt drives the fade-in and the MinShown check; outAt drives the fade-out.
        /// </summary>
        private float shownAt;
        private float outAt;
        private bool boot;           // a cold start, with its own timeout
        private bool held;           // shown for tools, with no readiness watch behind it

        /// <summary>
        /// fixedSpec and fixedSceneKind are set by the show hook and consumed by the next
        /// StartScene, which resets both, so a fixed scene applies to one showing only.
        /// heldProgress of -1 means unset; Update reads it through Mathf.Max(0, ...).
        /// </summary>
        private string fixedSpec;
        private float heldProgress = -1f; // drives the bar while held

        private RectTransform rootRt;     // over the screen
        private RectTransform stageRt;    // the rendered scene
        private RectTransform overlayRt;  // things that follow the scene: hearts, notes
        private RectTransform barFill;
        private RectTransform tipPanel;
        private RectTransform glowRt, brandRt, statusRt, barTrackRt;
        private CanvasGroup rootCg, stageCg, tipCg;
        private RawImage stageImage;
        private TextMeshProUGUI statusLabel, tipKicker, tipTitle, tipBody, tipCount;

        /// <summary>
        /// lastScreen caches the size last laid out, and zeroing it forces the next Layout to run.
        /// stageSize is the stage panel's side in logical points; scenes size their overlay sprites
        /// and their render texture from it.
        /// </summary>
        private Vector2 lastScreen;
        private float stageSize;

        /// <summary>
        /// shown is the bar's displayed fraction, eased by SmoothDamp with shownVel as its velocity
        /// state. lastTarget and stageChangedAt record when the readiness target last moved, which
        /// restarts the slow creep.
        /// </summary>
        private float shown, shownVel;
        private float stageChangedAt, lastTarget;

        /// <summary>
        /// scene is the active animation, stage its render rig, and sceneStart the unscaled time
        /// that scene time counts from. exportStage is set only by ExportStage for off-screen
        /// renders and is never the live stage.
        /// </summary>
        private Scene scene;
        private Stage stage;
        private float sceneStart;
        private Stage exportStage;

        public static bool IsActive => inst != null && inst.mode != Mode.Off;

        // Group rendering: several characters and pets on one stage, posed one frame at a time.
        private static readonly List<GameObject> grpObjs = new List<GameObject>();
        /// <summary>
        /// Parallel lists: entry i of each belongs to group item i. A character has a null
        /// animation entry and a pet a null character entry, which is how GroupFrame and GroupInfo
        /// tell them apart.
        /// </summary>
        private static readonly List<Character3DDirect> grpChars = new List<Character3DDirect>();
        private static readonly List<Animation> grpAnims = new List<Animation>();

        /// <summary>
        /// One actor in a group init message. kind and colour name a pet model and texture, and c
        /// is a character's customization. s is the uniform scale, x, y, z the position on the
        /// stage, and yaw the turn about the vertical axis.
        /// </summary>
        [Serializable] private class GrpItem
        {
            public string t = "c";   // 'c' is the character, 'p' is a pet
            public string kind, colour;
            public CharacterCustomization c;
            public float s = 1f, x, y, z, yaw;
        }
        /// <summary>
        /// Stage settings for a group. w and h are the texture size in pixels, ortho the
        /// orthographic half-height, pitch and yaw the camera angles, and lx, ly, lz the look-at
        /// point relative to the stage. lightYaw is the key light's offset from the camera yaw, li
        /// its intensity, and rim the back light's intensity.
        /// </summary>
        [Serializable] private class GrpInit
        {
            public int w = 960, h = 432;
            public float ortho = 1.30f, pitch = 8f, yaw, lx, ly = 0.9f, lz, lightYaw = 40f;
            public float li = 1.25f, rim;
            public GrpItem[] items;
        }
        /// <summary>
        /// A frame request: for each item, the clip to sample and its time in seconds, where an
        /// empty clip leaves that actor as it is. bg 1 gives opaque white, 0 opaque black, and any
        /// other value a transparent background.
        /// </summary>
        [Serializable] private class GrpPose { public string clip; public float t; }
        [Serializable] private class GrpFrame { public GrpPose[] items; public int bg; }

        // The stage sits far away from the world so that nothing else is in front of its camera.
        private static readonly Vector3 StagePos = new Vector3(2400f, 2100f, 2400f);

        /// <summary>
        /// Tears down every group actor and the group stage with DestroyImmediate, so a following
        /// init in the same call starts from empty lists and a fresh stage.
        /// </summary>
        private static void GroupEnd()
        {
            foreach (GameObject o in grpObjs) { if (o != null) UnityEngine.Object.DestroyImmediate(o); }
            grpObjs.Clear(); grpChars.Clear(); grpAnims.Clear();
            if (grpStage != null) { grpStage.Dispose(now: true); grpStage = null; }
        }
        /// <summary>
        /// Fixed three decimals with the invariant culture, so the JSON never gets a comma as
        /// decimal separator; 1.5f becomes 1.500.
        /// </summary>
        private static string F(float v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reports as JSON whether the group can be rendered and what it can play, e.g.
        /// {"ready":true,"heights":[1.620,0],"clips":{"wave":2.000},"pets":{"1":{"Walk":1.000}}}.
        /// clips is the comma list from the request body, and pet keys are item indices.
        /// </summary>
        private static string GroupInfo(string clips)
        {
            StringBuilder b = new StringBuilder("{\"ready\":");
            // ready starts as whether a stage exists, and any character shorter than 0.3 units
            // clears it. Pets never affect it.
            bool ready = grpStage != null;
            StringBuilder hb = new StringBuilder();
            for (int i = 0; i < grpChars.Count; i++)
            {
                if (hb.Length > 0) { hb.Append(','); }
                // A pet slot still writes a height of 0, so heights stays index-aligned with the
                // items.
                if (grpChars[i] == null) { hb.Append("0"); continue; }
                float h = grpChars[i].GetBounds().size.y;
                // A character that has not built its body yet is not ready.
                if (h < 0.3f) { ready = false; }
                hb.Append(F(h));
            }
            b.Append(ready ? "true" : "false").Append(",\"heights\":[").Append(hb).Append("],\"clips\":{");
            bool first = true;
            foreach (string name in clips.Split(','))
            {
                if (string.IsNullOrWhiteSpace(name)) { continue; }
                // -1 where a clip is missing.
                AnimationClip cl = Character3DDirect.FindClip(name);
                if (!first) { b.Append(','); }
                first = false;
                b.Append('"').Append(name).Append("\":")
                    .Append(cl == null ? "-1" : F(cl.length));
            }
            b.Append("},\"pets\":{");
            first = true;
            for (int i = 0; i < grpAnims.Count; i++)
            {
                if (grpAnims[i] == null) { continue; }
                if (!first) { b.Append(','); }
                first = false;
                b.Append('"').Append(i).Append("\":{");
                bool first2 = true;
                // Iterating an Animation yields its AnimationStates, so this lists every clip the
                // pet model carries, with its length.
                foreach (AnimationState st in grpAnims[i])
                {
                    if (!first2) { b.Append(','); }
                    first2 = false;
                    b.Append('"').Append(st.name).Append("\":").Append(F(st.length));
                }
                b.Append('}');
            }
            return b.Append("}}").ToString();
        }
        // Poses every actor, renders the group stage and returns the frame as base64 PNG.
        private static string GroupFrame(GrpFrame fr)
        {
            // Posing stops at whichever is shorter, the frame's items or the group, so a short
            // frame leaves later actors in their previous pose.
            if (grpStage == null) { return "{\"error\":\"no group\"}"; }
            for (int i = 0; i < fr.items.Length && i < grpObjs.Count; i++)
            {
                GrpPose p = fr.items[i];
                if (string.IsNullOrEmpty(p.clip)) { continue; }
                if (grpChars[i] != null)
                {
                    // The layer is reapplied on every frame, as AvatarScene also does, because the
                    // character's children may not all have existed at init.
                    Stage.SetLayer(grpObjs[i]);
                    grpChars[i].SetMouthMood("Smile", 60f);
                    // A failed pose aborts the whole frame with an error naming the item index and
                    // clip, and no image is rendered.
                    if (!grpChars[i].ExportPose(p.clip, p.t)) { return "{\"error\":\"pose " + i + " " + p.clip + "\"}"; }
                }
                else if (grpAnims[i] != null && grpAnims[i][p.clip] != null)
                {
                    Animation anim = grpAnims[i];
                    AnimationState st = anim[p.clip];
                    // Same sampling as PetScene.Pose: only the requested state is enabled, with
                    // its time wrapped into the clip (t 2.5 on a 1.0 s clip samples 0.5). It is
                    // then disabled again so the pet does not play on by itself.
                    foreach (AnimationState s in anim) { s.enabled = false; }
                    st.enabled = true; st.weight = 1f;
                    st.time = st.length > 0f ? Mathf.Repeat(p.t, st.length) : 0f;
                    anim.Sample();
                    st.enabled = false;
                }
            }
            grpStage.cam.backgroundColor = fr.bg == 1 ? new Color(1f, 1f, 1f, 1f)
                : new Color(0f, 0f, 0f, fr.bg == 0 ? 1f : 0f);
            grpStage.Render();
            // ReadPixels copies from the active render texture, so the group texture is made
            // active just for the copy and the previous one is restored. The texture is px by pxH,
            // matching w and h from init.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = grpStage.rt;
            Texture2D tex = new Texture2D(grpStage.px, grpStage.pxH, TextureFormat.ARGB32, false);
            tex.ReadPixels(new Rect(0, 0, grpStage.px, grpStage.pxH), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            byte[] png = tex.EncodeToPNG();
            UnityEngine.Object.Destroy(tex);
            // Returned bare, not wrapped in JSON; the export hook wraps any result not starting
            // with '{' as {"png":...}.
            return Convert.ToBase64String(png);
        }
        private static string GroupExport(string spec)
        {
            // Any exception, including JSON parse failures, becomes an error object, with double
            // quotes in the message turned into single quotes to keep the JSON string intact.
            try
            {
                // grp|<command>|<json>; the json part is optional.
                int sep = spec.IndexOf('|', 4);
                // Index 4 is just past the "grp|" prefix. For "grp|frame|{...}", sep finds the
                // second bar, cmd is "frame" and body is the JSON. For "grp|end" there is no
                // second bar, so cmd is "end" and body is empty.
                string cmd = sep < 0 ? spec.Substring(4) : spec.Substring(4, sep - 4);
                string body = sep < 0 ? "" : spec.Substring(sep + 1);
                if (cmd == "end") { GroupEnd(); return "{\"ok\":true}"; }
                if (cmd == "init") { return GroupInit(JsonUtility.FromJson<GrpInit>(body)); }
                if (cmd == "info") { return GroupInfo(body); }
                if (cmd == "frame") { return GroupFrame(JsonUtility.FromJson<GrpFrame>(body)); }
                return "{\"error\":\"unknown grp command\"}";
            }
            catch (Exception e) { return "{\"error\":\"" + e.Message.Replace("\"", "'") + "\"}"; }
        }
        private static string GroupInit(GrpInit g)
        {
            // Starting a group always discards the previous one first, so init can be repeated
            // freely.
            GroupEnd();
            Vector3 look = new Vector3(g.lx, g.ly, g.lz);
            // The stage height comes from h, so group renders can be wide, unlike the square cover
            // stages.
            grpStage = new Stage(g.w, g.yaw, g.pitch, g.ortho, look, g.lightYaw, g.h);
            grpStage.light.intensity = g.li;
            // An optional warm rim light from behind the group. 0 leaves the rig untouched.
            if (g.rim > 0f)
            {
                GameObject ro = new GameObject("LoadingRim");
                ro.transform.SetParent(grpStage.root.transform, false);
                ro.layer = Layer;
                Light rl = ro.AddComponent<Light>();
                rl.type = LightType.Directional;
                rl.color = new Color(1f, 0.62f, 0.32f);
                rl.intensity = g.rim;
                // Culled to the stage layer like the key light, so it lights only the group.
                rl.cullingMask = int.MinValue;
                rl.shadows = LightShadows.None;
                // Pitched down 25 degrees and turned 180 minus 35 degrees from the camera yaw, so
                // it shines from behind the group at an angle; with camera yaw 0 it points along
                // yaw 145.
                ro.transform.rotation = Quaternion.Euler(25f, g.yaw + 180f - 35f, 0f);
            }
            foreach (GrpItem it in g.items)
            {
                if (it.t == "p")
                {
                    // Pet resources sit under a capitalised folder and prefab name: kind "cat"
                    // loads Pets/Cat/Cat and textures Pets/Cat/T_Cat_<colour>. A colour without a
                    // texture falls back to the kind's first colour.
                    string cap = char.ToUpper(it.kind[0]) + it.kind.Substring(1);
                    GameObject prefab = Resources.Load<GameObject>("Pets/" + cap + "/" + cap);
                    if (prefab == null) { return "{\"error\":\"no pet " + it.kind + "\"}"; }
                    GameObject pet = UnityEngine.Object.Instantiate(prefab, grpStage.root.transform);
                    pet.transform.localPosition = new Vector3(it.x, it.y, it.z);
                    pet.transform.localRotation = Quaternion.Euler(0f, it.yaw, 0f);
                    pet.transform.localScale = Vector3.one * it.s;
                    string[] cols = PetState.ColoursOf(it.kind);
                    string col = string.IsNullOrEmpty(it.colour) ? cols[0] : it.colour;
                    Texture2D tex = Resources.Load<Texture2D>("Pets/" + cap + "/T_" + cap + "_" + col)
                        ?? Resources.Load<Texture2D>("Pets/" + cap + "/T_" + cap + "_" + cols[0]);
                    // Each pet gets its own copy of the shared atlas material with the chosen
                    // texture, set both as mainTexture and as _BaseMap where the shader has it. If
                    // the atlas is missing, the prefab keeps its own materials.
                    Material mat = Resources.Load<Material>("Furniture3D/CozyCatCafe/Materials/T_CatCafe_Atlas");
                    if (mat != null)
                    {
                        Material m = new Material(mat);
                        if (tex != null)
                        {
                            m.mainTexture = tex;
                            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                        }
                        foreach (Renderer r in pet.GetComponentsInChildren<Renderer>()) r.sharedMaterial = m;
                    }
                    Stage.SetLayer(pet);
                    Animation anim = pet.GetComponentInChildren<Animation>();
                    // Auto-play is stopped so the pose comes only from GroupFrame's sampling.
                    if (anim != null) { anim.playAutomatically = false; anim.Stop(); }
                    // One entry in each list per item keeps the three lists aligned by index.
                    grpObjs.Add(pet); grpAnims.Add(anim); grpChars.Add(null);
                }
                else
                {
                    GameObject co = new GameObject("GroupChar");
                    co.transform.SetParent(grpStage.root.transform, false);
                    co.transform.localPosition = new Vector3(it.x, it.y, it.z);
                    co.transform.localRotation = Quaternion.Euler(0f, it.yaw, 0f);
                    co.transform.localScale = Vector3.one * it.s;
                    Character3DDirect ch = co.AddComponent<Character3DDirect>();
                    // An item without customization gets the default character.
                    ch.SetCustomization(it.c ?? CharacterCustomization.Default());
                    Stage.SetLayer(co);
                    grpObjs.Add(co); grpAnims.Add(null); grpChars.Add(ch);
                }
            }
            // n is the number of actors built, which is the index range that frame items map onto.
            return "{\"ok\":true,\"n\":" + grpObjs.Count + "}";
        }

        // The page's own cover is not available in this build.
        private static bool PageCoverUp() { return false; }
        private static void PageCoverProgress(float p, string s) { }
        private static void PageCoverDone() { }

        /// <summary>
        /// Starts a new wait. grace is how many unscaled seconds the wait may last before the cover
        /// appears, and boot selects the longer cold-start timeout.
        /// </summary>
        public static void Begin(float grace, bool boot = false)
        {
            // Without an object named UICanvas no cover can be built, and the call returns. With
            // PageCoverUp returning false, boot waits go through the normal grace and cover.
            if (!Ensure()) { if (boot && PageCoverUp()) PageCoverDone(); return; }
            inst.BeginLoad(grace, boot);
        }

        public static void Cancel()
        {
            // On abort, drop at once rather than wait out a fade.
            if (inst != null) inst.ForceOff();
        }

        /// <summary>
        /// Builds the cover lazily, once, as a child of the object named UICanvas; later calls
        /// reuse the static instance.
        /// </summary>
        private static bool Ensure()
        {
            if (inst != null) return true;

            GameObject ui = GameObject.Find("UICanvas");
            if (ui == null) return false;

            GameObject go = new GameObject("LoadingScreen", typeof(RectTransform));
            go.transform.SetParent(ui.transform, false);
            inst = go.AddComponent<LoadingScreenUI>();
            inst.BuildUi();
            return true;
        }

        private void BeginLoad(float grace, bool isBoot)
        {
            // A held cover survives a new wait.
            if (held) return;
            float now = Time.unscaledTime;
            // Page mode keeps its own cover and ignores further waits.
            if (mode == Mode.Page) return;

            // Resetting this time restarts the bar's creep for the new wait.
            stageChangedAt = now;

            // A cold start hands its progress to the page's cover while that one is up.
            if ((mode == Mode.Off && isBoot) && PageCoverUp())
            {
                beganAt = now; graceSeconds = 0f; boot = isBoot;
                shown = 0f; shownVel = 0f; lastTarget = 0f;
                mode = Mode.Page;
                rootRt.gameObject.SetActive(false);
                PageCoverProgress(0f, "Waking up the cafe");
                return;
            }

            if (mode == Mode.Off)
            {
                // A fresh wait. Zero or negative grace shows the cover at once. Otherwise Update
                // shows it once grace seconds pass, or drops straight to Off if the room is ready
                // first.
                beganAt = now; graceSeconds = grace; boot = isBoot;
                shown = 0f; shownVel = 0f; lastTarget = 0f;
                mode = Mode.Pending;
                rootRt.gameObject.SetActive(false);   // silence until the wait outlasts the grace
                if (grace <= 0f) Show();
            }
            else
            {
                // Already showing (a second call): extend rather than reset.
                beganAt = now; boot |= isBoot;
                // A second call moves beganAt, so a Pending wait restarts its grace timer and the
                // timeout counts from now. A fading cover is revived: clicks are blocked again,
                // and Update resumes the Shown checks against the original shownAt.
                if (mode == Mode.Out) { mode = Mode.Shown; rootCg.blocksRaycasts = true; }
                // The bar is pulled back to at most 20% so a new wait does not start near full; a
                // bar at 0.9 drops to 0.2 and SmoothDamp climbs again.
                shown = Mathf.Min(shown, 0.2f);
            }
        }

        /// <summary>
        /// Drops the cover immediately with no fade: clears the hold, disposes scene and stage, and
        /// hides the root. Used for cancel, the room queue, the end of the fade-out and before each
        /// show hook.
        /// </summary>
        private void ForceOff()
        {
            if (mode == Mode.Page) PageCoverDone();
            mode = Mode.Off;
            held = false; heldProgress = -1f;
            DisposeScene();
            if (rootRt != null) rootRt.gameObject.SetActive(false);
        }

        /// <summary>
        /// Makes the cover visible at alpha 0 for Update to fade in, drawn above its siblings and
        /// blocking clicks. It then lays out for the current screen and starts a new scene.
        /// </summary>
        private void Show()
        {
            rootRt.gameObject.SetActive(true);
            rootRt.SetAsLastSibling();
            rootCg.alpha = 0f;
            rootCg.blocksRaycasts = true;
            mode = Mode.Shown;
            shownAt = Time.unscaledTime;
            Layout(true);
            StartScene();
        }

        /// <summary>
        /// Drives the whole cover each frame from unscaled time, so it keeps running when
        /// Time.timeScale is zero.
        /// </summary>
        private void Update()
        {
            if (mode == Mode.Off) return;
            float now = Time.unscaledTime;
            GameManager gm = FindGm();
            // Held covers are never ready; they leave only through the hide hook or ForceOff.
            bool ready = !held && IsReady(gm, now);

            // A player waiting in the room queue sees the queue screen instead.
            if (!held && RoomQueueUI.IsWaiting) { ForceOff(); return; }

            if (mode == Mode.Page && held) { PageCoverDone(); mode = Mode.Off; return; }

            if (mode == Mode.Pending)
            {
                // A wait that finishes inside its grace period never shows anything.
                if (ready) { mode = Mode.Off; return; }     // never shown at all
                if (now - beganAt >= graceSeconds) Show();
                return;
            }

            // The target fraction comes from GameManager state, unless the cover is held, in which
            // case the hook's progress drives it.
            float target = held ? Mathf.Max(0f, heldProgress) : Target(gm, ready);
            // Any movement of the target restarts the creep timer, so the creep covers only the
            // time spent stuck on one stage.
            if (Mathf.Abs(target - lastTarget) > 0.001f)
            {
                lastTarget = target;
                stageChangedAt = now;
            }

            // Creep slowly past the last known stage, capped below full until ready.
            float elapsed = (ready || held) ? 0f : Mathf.Min(0.14f, (now - stageChangedAt) * 0.045f);
            // The creep grows 0.045 per second stuck, capped at 0.14. With room data and furniture
            // in but the join pending, the target is 0.65, and after about 3.1 s the bar aims at
            // 0.79. It never aims above 0.97 until ready, then aims at 1.
            float want = Mathf.Min(0.97f, target + elapsed);
            if (ready && !held) want = 1f;

            // SmoothDamp eases toward want, faster when ready (0.12 s) than while waiting (0.35
            // s), with the speed capped at 10 per second.
            shown = Mathf.SmoothDamp(shown, want, ref shownVel, ready ? 0.12f : 0.35f, 10f, Time.unscaledDeltaTime);

            if (mode == Mode.Page)
            {
                PageCoverProgress(shown, StatusText(gm, ready));
                if (ready && shown >= 0.985f) { PageCoverDone(); mode = Mode.Off; }
                return;
            }

            if (mode == Mode.Shown)
            {
                // Alpha ramps linearly from 0 to 1 over FadeIn seconds after Show.
                rootCg.alpha = Mathf.Clamp01((now - shownAt) / FadeIn);
                bool paidFor = (now - shownAt) >= MinShown;
                bool finished = shown >= 0.985f;
                // Leaving needs readiness, at least MinShown on screen, and the bar at 0.985 or
                // more, so the bar visibly fills before the fade. Clicks pass through as soon as
                // the fade starts.
                if (ready && paidFor && finished)
                {
                    mode = Mode.Out;
                    outAt = now;
                    rootCg.blocksRaycasts = false;
                }
            }
            else if (mode == Mode.Out)
            {
                // k runs from 0 to 1 over FadeOut, and alpha follows 1 minus smoothstep: k 0.25
                // gives about 0.84, k 0.5 gives 0.5. At k 1 the cover is switched off.
                float k = (now - outAt) / FadeOut;
                rootCg.alpha = 1f - (k * k * (3f - 2f * k));
                if (k >= 1f) { ForceOff(); return; }
            }

            // Layout(false) returns early unless the screen size changed; the scene is ticked with
            // the seconds since it started.
            Layout(false);
            if (scene != null) scene.Tick(now - sceneStart);
            UpdateBar(gm, ready);
        }

        private void LateUpdate()
        {
            // Off and Pending skip rendering, and a tip scene has no stage, so nothing renders for
            // it.
            if (mode == Mode.Off || mode == Mode.Pending || stage == null) return;
            // After the scenes have ticked: the stage renders once a frame.
            stage.Render();
        }

        private static GameManager FindGm()
        {
            return UnityEngine.Object.FindFirstObjectByType<GameManager>();
        }

        // Ready once the join has finished and the furniture is in, or once the timeout has passed.
        private bool IsReady(GameManager gm, float now)
        {
            // Without a GameManager, the wait counts as ready after 3 seconds. Otherwise the
            // deadline, 20 s for a boot and 25 s for a join counted from beganAt, forces readiness
            // if the two flags never both turn true.
            if (gm == null) return now - beganAt > 3f;
            float deadline = boot ? BootTimeout : JoinTimeout;
            if (now - beganAt > deadline) return true;

            return gm.RoomJoinFinished && gm.RoomFurnitureReady;
        }

        private float Target(GameManager gm, bool ready)
        {
            // Stages add up: 0.08 base, 0.12 once room data exists, 0.45 for furniture and 0.28
            // for the join. A fully ready room gives 0.93, and the rest comes from Update aiming
            // at 1. Without a GameManager the target stays 0.1.
            if (gm == null) return 0.1f;
            float t = 0.08f;
            if (gm.CurrentRoomData != null) t += 0.12f;
            if (gm.RoomFurnitureReady) t += 0.45f;  // the expensive stage
            if (gm.RoomJoinFinished) t += 0.28f;    // the join itself
            return t;
        }

        private void UpdateBar(GameManager gm, bool ready)
        {
            // The fill is anchored on the left and its right anchor is the shown fraction, so 0.5
            // fills half the track.
            if (barFill != null)
                barFill.anchorMax = new Vector2(Mathf.Clamp01(shown), 1f);

            if (statusLabel == null) return;
            string t = StatusText(gm, ready);
            // The dots are appended here, and comparing first skips re-assigning an unchanged
            // string every frame.
            if (statusLabel.text != t + "...") statusLabel.text = t + "...";
        }

        private string StatusText(GameManager gm, bool ready)
        {
            // Chosen in order: Welcome once ready, then by missing room data (boot or not),
            // missing furniture, and otherwise the seat line. While a named room's furniture is
            // missing, the name is added: a room named Attic shows "Carrying in the furniture for
            // Attic..." once UpdateBar adds the dots.
            string lead = ready && !held ? "Welcome"
                : gm == null || gm.CurrentRoomData == null ? (boot ? "Waking up the cafe" : "Opening the door")
                : !gm.RoomFurnitureReady ? "Carrying in the furniture"
                : "Finding you a seat";
            string name = gm != null && gm.CurrentRoomData != null ? gm.CurrentRoomData.name : null;
            if (!string.IsNullOrEmpty(name) && !ready && gm.CurrentRoomData != null && !gm.RoomFurnitureReady)
                lead = "Carrying in the furniture for " + name;
            return lead;
        }

        // ---------------------------------------------------------------- build

        private void BuildUi()
        {
            // Builds the whole cover once: a full-screen root with its own canvas, the glow, the
            // brand label, the stage image with its overlay, the tip card, the bar and the status
            // label. The root ends inactive, so nothing appears until Show.
            CafeCanvasUI.StretchFill((RectTransform)transform);

            rootRt = R(transform, "Cover");
            CafeCanvasUI.StretchFill(rootRt);
            // Its own sorting so the cover draws above everything else on the canvas.
            Canvas own = rootRt.gameObject.AddComponent<Canvas>();
            own.overrideSorting = true;
            own.sortingOrder = 9000;
            rootRt.gameObject.AddComponent<GraphicRaycaster>();
            rootCg = rootRt.gameObject.AddComponent<CanvasGroup>();
            // Opaque, and it catches clicks so none reach the room behind it.
            rootRt.gameObject.AddComponent<Image>().color = GlassKit.FromHex(8, 12, 30, 1f);

            glowRt = R(rootRt, "Glow");
            Image glow = glowRt.gameObject.AddComponent<Image>();
            glow.sprite = Glow();
            glow.color = GlassKit.FromHex(242, 166, 90, 0.20f);
            glow.raycastTarget = false;

            brandRt = GlassKit.CapsLabel(rootRt, "NorsaVia", 12f, GlassKit.Amber).rectTransform;
            brandRt.GetComponent<TextMeshProUGUI>().alignment = TextAlignmentOptions.Center;
            brandRt.anchorMin = brandRt.anchorMax = new Vector2(0.5f, 1f);
            brandRt.pivot = new Vector2(0.5f, 1f);
            brandRt.sizeDelta = new Vector2(300f, 20f);

            stageRt = R(rootRt, "Stage");
            stageRt.anchorMin = stageRt.anchorMax = new Vector2(0.5f, 0.5f);
            stageCg = stageRt.gameObject.AddComponent<CanvasGroup>();
            // The scene's render texture is shown through this RawImage; MakeStage assigns it.
            stageImage = stageRt.gameObject.AddComponent<RawImage>();
            stageImage.raycastTarget = false;

            // Overlay children stretch over the stage, so scene sprites place themselves in the
            // stage's own coordinates as (viewport - 0.5) times stageSize.
            overlayRt = R(stageRt, "Overlay");
            CafeCanvasUI.StretchFill(overlayRt);

            BuildTipCard();

            barTrackRt = R(rootRt, "BarTrack");
            barTrackRt.anchorMin = barTrackRt.anchorMax = new Vector2(0.5f, 0f);
            barTrackRt.pivot = new Vector2(0.5f, 0f);
            Image track = barTrackRt.gameObject.AddComponent<Image>();
            track.sprite = Pill();
            track.type = Image.Type.Sliced;
            track.color = new Color(1f, 1f, 1f, 0.05f);
            track.raycastTarget = false;

            // The fill's width is driven only by anchorMax.x in UpdateBar, and zero offsets keep
            // it exactly inside the track.
            barFill = R(barTrackRt, "Fill");
            barFill.anchorMin = new Vector2(0f, 0f);
            barFill.anchorMax = new Vector2(0f, 1f);
            barFill.offsetMin = barFill.offsetMax = Vector2.zero;
            barFill.pivot = new Vector2(0f, 0.5f);
            Image fill = barFill.gameObject.AddComponent<Image>();
            fill.sprite = Pill();
            fill.type = Image.Type.Sliced;
            fill.color = GlassKit.Amber;
            fill.raycastTarget = false;

            statusLabel = GlassKit.Label(rootRt, "", 12.5f, GlassKit.Muted, GlassKit.Weight.Regular);
            statusLabel.alignment = TextAlignmentOptions.Center;
            // Ellipsis keeps a long room name on one line.
            statusLabel.overflowMode = TextOverflowModes.Ellipsis;
            statusRt = statusLabel.rectTransform;
            statusRt.anchorMin = statusRt.anchorMax = new Vector2(0.5f, 0f);
            statusRt.pivot = new Vector2(0.5f, 0f);

            rootRt.gameObject.SetActive(false);
        }

        private void BuildTipCard()
        {
            // The card's height follows its text through the layout group and the vertical
            // ContentSizeFitter, while Layout sets the width. It starts hidden, and TipScene turns
            // it on.
            tipPanel = R(rootRt, "TipCard");
            tipPanel.anchorMin = tipPanel.anchorMax = new Vector2(0.5f, 0.5f);
            tipCg = tipPanel.gameObject.AddComponent<CanvasGroup>();
            Image panel = tipPanel.gameObject.AddComponent<Image>();
            panel.sprite = GlassKit.PanelSprite;
            panel.type = Image.Type.Sliced;
            panel.color = Color.white;
            panel.raycastTarget = false;

            VerticalLayoutGroup lay = tipPanel.gameObject.AddComponent<VerticalLayoutGroup>();
            lay.padding = new RectOffset(26, 26, 24, 26);
            lay.spacing = 10f;
            lay.childAlignment = TextAnchor.UpperLeft;
            lay.childControlWidth = true;
            lay.childControlHeight = true;
            lay.childForceExpandWidth = true;
            lay.childForceExpandHeight = false;
            ContentSizeFitter fit = tipPanel.gameObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            tipKicker = GlassKit.CapsLabel(tipPanel, "Did you know", 11.5f, GlassKit.Amber);
            tipTitle = GlassKit.Label(tipPanel, "", 23f, GlassKit.Text, GlassKit.Weight.Bold);
            tipTitle.textWrappingMode = TextWrappingModes.Normal;
            tipTitle.overflowMode = TextOverflowModes.Overflow;
            tipBody = GlassKit.Label(tipPanel, "", 15f, GlassKit.Bio, GlassKit.Weight.Regular);
            tipBody.textWrappingMode = TextWrappingModes.Normal;
            tipBody.overflowMode = TextOverflowModes.Overflow;
            tipBody.lineSpacing = 6f;
            tipCount = GlassKit.Label(tipPanel, "", 11.5f, GlassKit.Faint, GlassKit.Weight.Regular);
            tipPanel.gameObject.SetActive(false);
        }

        // Rechecked every frame, but only laid out again when the screen size changes.
        private void Layout(bool force)
        {
            Vector2 screen = new Vector2(Screen.width, Screen.height);
            if (!force && screen == lastScreen) return;
            lastScreen = screen;

            // Work in logical points so the cover keeps its proportions on every screen.
            float scale = Mathf.Max(0.01f, PhoneLayout.Scale);
            // Screen pixels divided by PhoneLayout.Scale give logical points; the scale is floored
            // at 0.01 so a zero scale cannot divide by zero. A height under 460 points counts as
            // compact.
            float w = screen.x / scale, h = screen.y / scale;
            bool compact = PhoneLayout.Compact || h < 460f;

            // Bar and its line sit at the bottom.
            float barW = Mathf.Min(380f, w * 0.72f);
            float barY = compact ? 50f : 58f;
            barTrackRt.sizeDelta = new Vector2(barW, 6f);
            barTrackRt.anchoredPosition = new Vector2(0f, barY);
            statusRt.sizeDelta = new Vector2(Mathf.Min(520f, w - 32f), 20f);
            statusRt.anchoredPosition = new Vector2(0f, barY - 28f);
            brandRt.anchoredPosition = new Vector2(0f, compact ? -24f : -34f);

            // The stage is as big as the room between the header and the bar lets it be.
            float topArea = compact ? 50f : 64f;
            // Example on an 800-point-high screen, not compact: bottom is 58 + 46 = 104 and avail
            // is 800 - 64 - 104 = 632. stageSize is min(320, 581, width × 0.84), so 320 when the
            // width allows, and never below 120.
            float bottom = barY + 46f;
            float avail = h - topArea - bottom;
            stageSize = Mathf.Max(120f, Mathf.Min(320f, avail * 0.92f, w * 0.84f));

            // Centred in the clear space between header and bar.
            float centreY = (barY + 46f - topArea) * 0.5f;
            // centreY moves up from the screen middle by half the difference between the bottom
            // and top reserves: (58 + 46 - 64) / 2 = 20 points, or 23 when compact. Glow and tip
            // card share this centre.
            stageRt.sizeDelta = new Vector2(stageSize, stageSize);
            stageRt.anchoredPosition = new Vector2(0f, centreY);
            glowRt.sizeDelta = new Vector2(stageSize * 1.9f, stageSize * 1.9f);
            glowRt.anchoredPosition = new Vector2(0f, centreY);

            // The 100-point height is replaced by the card's fitter; only the width, at most 430,
            // sticks.
            tipPanel.sizeDelta = new Vector2(Mathf.Min(430f, w - 40f), 100f);
            tipPanel.anchoredPosition = new Vector2(0f, centreY);
        }

        // ---------------------------------------------------------------- scene

        private int fixedSceneKind = -1;

        private void StartScene()
        {
            // The previous scene and its stage are always torn down first.
            DisposeScene();
            // A fixed kind from the show hook wins. Otherwise the MIDNIGHT_LOADING_SCENE
            // environment variable (pet, avatar, jukebox or tip) overrides the random pick.
            int kind = fixedSceneKind >= 0 ? fixedSceneKind : PickKind();
            if (fixedSceneKind < 0)
            {
                string force = Environment.GetEnvironmentVariable("MIDNIGHT_LOADING_SCENE");
                if (force == "pet") kind = KindPet; else if (force == "avatar") kind = KindAvatar;
                else if (force == "jukebox") kind = KindJukebox; else if (force == "tip") kind = KindTip;
            }
            // lastKind records the kind chosen before building, so PickKind avoids it next time
            // even if this one falls back to a tip.
            lastKind = kind;

            Scene next = null;
            try
            {
                if (kind == KindPet) next = new PetScene();
                else if (kind == KindAvatar) next = new AvatarScene();
                else if (kind == KindJukebox) next = new JukeboxScene();
                else next = new TipScene(fixedSpec);
                // A scene whose Build returns false, or that throws, is disposed and replaced by a
                // random tip.
                if (!next.Build(this)) { next.Dispose(); next = null; }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Loading] scene failed: " + e.Message);
                if (next != null) next.Dispose();
                next = null;
            }
            if (next == null)
            {
                // Broken assets fall back to a tip.
                next = new TipScene(null);
                // TipScene.Build returns true, so the fallback needs no check.
                next.Build(this);
            }

            scene = next;
            sceneStart = Time.unscaledTime;
            // Fixed choices are consumed here, so the next show picks randomly again.
            fixedSceneKind = -1; fixedSpec = null;
            lastScreen = Vector2.zero;   // force layout for the new panel
            Layout(true);
        }

        private const int KindPet = 0, KindAvatar = 1, KindJukebox = 2, KindTip = 3;
        private static int lastKind = -1;

        // Tips come up twice as often; the avatar only once the player has a character. The
        // previous kind is not repeated.
        private int PickKind()
        {
            // Tip is listed twice, so without a character it has a 2 in 4 chance. RemoveAll reads
            // Count from the full list, so with lastKind Tip both tip entries go, and the pick
            // falls among pet, jukebox and, if present, avatar.
            List<int> pool = new List<int> { KindPet, KindJukebox, KindTip, KindTip };
            if (PlayerPrefs.HasKey("player_character")) pool.Add(KindAvatar);
            pool.RemoveAll(k => k == lastKind && pool.Count > 1);
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        /// <summary>
        /// Also hides the stage image and the tip card and destroys every overlay child (hearts and
        /// notes), so a new scene starts with an empty overlay.
        /// </summary>
        private void DisposeScene()
        {
            if (scene != null) { scene.Dispose(); scene = null; }
            if (stage != null) { stage.Dispose(); stage = null; }
            if (stageRt != null) stageRt.gameObject.SetActive(false);
            if (tipPanel != null) tipPanel.gameObject.SetActive(false);
            if (overlayRt != null)
                for (int i = overlayRt.childCount - 1; i >= 0; i--)
                    Destroy(overlayRt.GetChild(i).gameObject);
        }

        // ---------------------------------------------------------------- tips

        private class Tip
        {
            // Each device reads its own control names.
            public string title, desktop, phone;
        }
        /// <summary>
        /// Each tip carries two bodies, chosen by TipBody, and one shared title.
        /// </summary>
        private static readonly Tip[] Tips = new[]
        {
            new Tip { title = "Walk and sit",
                desktop = "Click a spot on the floor to walk there. Double-click a chair or sofa to sit down.",
                phone = "Tap a spot on the floor to walk there. Double-tap a chair or sofa to sit down." },
            new Tip { title = "Say hello",
                desktop = "Type in the bar at the bottom and press Enter. Your words appear above your head for everyone in the room.",
                phone = "Tap the bar at the bottom, type, and tap send. Your words appear above your head for everyone in the room." },
            new Tip { title = "Wave, cheer, dance",
                desktop = "The smiley next to the chat bar has emotes and actions. Wave, cheer, read a book or dance. You can also type /wave.",
                phone = "The smiley next to the chat bar has emotes and actions. Wave, cheer, read a book or dance." },
            new Tip { title = "Find rooms and people",
                desktop = "The Rooms button on the left lists every room and shows where people are right now.",
                phone = "The Rooms button lists every room and shows where people are right now." },
            new Tip { title = "Your own room",
                desktop = "Everyone can have a room. Open Rooms, go to the Create tab, pick a shape and a name. It is yours to furnish.",
                phone = "Everyone can have a room. Tap Rooms, go to the Create tab, pick a shape and a name. It is yours to furnish." },
            new Tip { title = "Room settings",
                desktop = "In your own room, Room settings lets you change the name, who may come in, the lighting, and the look of walls, floor and backdrop.",
                phone = "In your own room, Room settings lets you change the name, who may come in, the lighting, and the look of walls, floor and backdrop." },
            new Tip { title = "Shop and Place",
                desktop = "The Shop sells furniture for beans. Pick an item, press Place, then click a spot in your room. Press R to turn it first.",
                phone = "The Shop sells furniture for beans. Pick an item, tap Place, then tap a spot in your room. Tap Rotate to turn it first." },
            new Tip { title = "Your inventory",
                desktop = "Everything you own waits in your Inventory. Place it whenever you like, and pick placed items up again to move them.",
                phone = "Everything you own waits in your Inventory. Place it whenever you like, and pick placed items up again to move them." },
            new Tip { title = "Trade furniture",
                desktop = "Click a player and choose Trade to swap furniture with them. Both of you confirm before anything moves.",
                phone = "Tap a player and choose Trade to swap furniture with them. Both of you confirm before anything moves." },
            new Tip { title = "Make friends",
                desktop = "Click a player to see their profile and add them as a friend. Friends show up in the People list, where you can write to them.",
                phone = "Tap a player to see their profile and add them as a friend. Friends show up in the People list, where you can write to them." },
            new Tip { title = "Get a pet",
                desktop = "A dog, cat, hedgehog or snake can live with you. You can have several. Give each one a name and a colour.",
                phone = "A dog, cat, hedgehog or snake can live with you. You can have several. Give each one a name and a colour." },
            new Tip { title = "Pets can stay",
                desktop = "A pet can follow you around, or stay in your room while you are away. Mute animals in Settings if you want it quiet.",
                phone = "A pet can follow you around, or stay in your room while you are away. Mute animals in Settings if you want it quiet." },
            new Tip { title = "Music for the room",
                desktop = "Put records on a Record Player and everyone in the room hears them. A Radio plays live stations instead.",
                phone = "Put records on a Record Player and everyone in the room hears them. A Radio plays live stations instead." },
            new Tip { title = "Show what you make",
                desktop = "A project stand holds your pitch and links. Picture frames and TVs on the walls show your pictures, and a Q&A board collects questions.",
                phone = "A project stand holds your pitch and links. Picture frames and TVs on the walls show your pictures, and a Q&A board collects questions." },
            new Tip { title = "Beans",
                desktop = "Beans pay for furniture. You earn them by chatting, coming back each day, placing furniture and taking a fortune cookie in other people's rooms.",
                phone = "Beans pay for furniture. You earn them by chatting, coming back each day, placing furniture and taking a fortune cookie in other people's rooms." },
            new Tip { title = "Your status",
                desktop = "Achievements raise your status: Regular, Night Owl at 10, Barista at 30, Cafe Legend at 60. Higher levels open special room shapes. Everyone sees your status on your player card.",
                phone = "Achievements raise your status: Regular, Night Owl at 10, Barista at 30, Cafe Legend at 60. Higher levels open special room shapes. Everyone sees your status on your player card." },
            new Tip { title = "Achievements",
                desktop = "The trophy lists what you can still unlock. Most of it happens just by playing around.",
                phone = "The trophy lists what you can still unlock. Most of it happens just by playing around." },
            new Tip { title = "Take a photo",
                desktop = "The photo button on the left takes a picture of the room as it looks right now. A free account keeps your photos.",
                phone = "The photo button takes a picture of the room as it looks right now. A free account keeps your photos." },
            new Tip { title = "Share your room",
                desktop = "Open the room menu and choose Share to copy a link. Anyone who opens it walks straight into your room.",
                phone = "Open the room menu and tap Share to copy a link. Anyone who opens it walks straight into your room." },
            new Tip { title = "Barista bot",
                desktop = "A Barista Bot greets your guests. Place one, then click it to set its name and what it says.",
                phone = "A Barista Bot greets your guests. Place one, then tap it to set its name and what it says." },
            new Tip { title = "Talk to bots",
                desktop = "Bots answer when you write @ and their name, for example @CoffeBot hello.",
                phone = "Bots answer when you write @ and their name, for example @CoffeBot hello." },
            new Tip { title = "Halloween kit",
                desktop = "While Halloween season lasts, the Shop sells a Halloween kit with spooky furniture for your room.",
                phone = "While Halloween season lasts, the Shop sells a Halloween kit with spooky furniture for your room." },
            new Tip { title = "Teleporters",
                desktop = "Step on a teleporter to travel to another room. You choose where it leads, and a second one can bring people back.",
                phone = "Step on a teleporter to travel to another room. You choose where it leads, and a second one can bring people back." },
        };

        // The body read for the client's device: the controls it names must exist on it.
        public static string TipBody(int i)
        {
            return PhoneLayout.TouchPhone ? Tips[i].phone : Tips[i].desktop;
        }
        /// <summary>
        /// Indexes still to show in this pass. The list is static, so passes continue across
        /// covers.
        /// </summary>
        private static readonly List<int> tipBag = new List<int>();

        public static int TipCount => Tips.Length;
        public static string TipTitle(int i)
        {
            return Tips[i].title;
        }

        // No tip twice before every tip has been shown once.
        private static int NextTip()
        {
            // When empty, the bag is refilled with every index and Fisher-Yates shuffled, and
            // draws take from the end. Each pass shows every tip once in random order, though the
            // first tip of a new pass may equal the last of the previous one.
            if (tipBag.Count == 0)
            {
                for (int i = 0; i < Tips.Length; i++) tipBag.Add(i);
                // Shuffled once per pass, not per draw.
                for (int i = tipBag.Count - 1; i > 0; i--)
                {
                    int j = UnityEngine.Random.Range(0, i + 1);
                    int t = tipBag[i]; tipBag[i] = tipBag[j]; tipBag[j] = t;
                }
            }
            int idx = tipBag[tipBag.Count - 1];
            tipBag.RemoveAt(tipBag.Count - 1);
            return idx;
        }

        // ---------------------------------------------------------------- stage

        private Stage ExportStage(int px, float yaw, float pitch, float ortho, Vector3 look)
        {
            // An off-screen stage for exports, lit at the default 40 degrees and square, since
            // height 0 means px. It is kept in exportStage for Export to render and dispose, and
            // never appears in the cover.
            Stage s = new Stage(px, yaw, pitch, ortho, look, 40f, 0);
            exportStage = s;
            return s;
        }

        // One orthographic camera and one light far from the world, rendering only the stage layer
        // into its own texture.
        private class Stage
        {
            public GameObject root;
            public Camera cam;
            public Light light;
            public RenderTexture rt;
            public readonly int px;
            public readonly int pxH;

            /// <summary>
            /// px is the texture width; height 0 makes the texture square.
            /// </summary>
            public Stage(int px, float yaw, float pitch, float orthoSize, Vector3 lookAt, float lightYaw = 40f, int height = 0)
            {
                this.px = px;
                pxH = height > 0 ? height : px;
                root = new GameObject("LoadingStage");
                root.transform.position = StagePos;

                GameObject camGo = new GameObject("LoadingCamera");
                camGo.transform.SetParent(root.transform, false);
                camGo.layer = Layer;
                cam = camGo.AddComponent<Camera>();
                // The camera is disabled so the render pipeline does not draw it on its own;
                // Render draws it on demand.
                cam.enabled = false;   // rendered by hand
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.orthographic = true;
                cam.orthographicSize = orthoSize;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 40f;
                // int.MinValue has only bit 31 set, so the camera sees only the stage layer.
                cam.cullingMask = int.MinValue;
                camGo.AddComponent<UniversalAdditionalCameraData>().SetRenderer(1);
                // 24-bit depth and 4x multisampling. The transparent clear colour lets the
                // RawImage show the cover behind the model.
                rt = new RenderTexture(px, pxH, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4, name = "LoadingStageRT" };
                rt.Create();
                cam.targetTexture = rt;
                Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
                cam.transform.rotation = rot;
                // The camera sits 12 units back from the look point along its view direction, well
                // inside the 0.05 to 40 clip range.
                cam.transform.position = StagePos + lookAt - rot * Vector3.forward * 12f;

                GameObject lightGo = new GameObject("LoadingLight");
                lightGo.transform.SetParent(root.transform, false);
                lightGo.layer = Layer;
                light = lightGo.AddComponent<Light>();
                light.type = LightType.Directional;
                light.color = new Color(1f, 0.93f, 0.82f);
                light.intensity = 1.25f;
                light.cullingMask = int.MinValue;
                light.shadows = LightShadows.None;
                // The key light follows the camera yaw plus lightYaw at a 48-degree pitch, so the
                // lighting stays the same relative to the view whatever the camera yaw.
                lightGo.transform.rotation = Quaternion.Euler(48f, yaw + lightYaw, 0f);
            }

            public void Render()
            {
                if (cam == null || rt == null) return;
                // Skips a rig already disposed; RoomLighting.RenderIcon does the actual draw.
                RoomLighting.RenderIcon(cam);
            }

            public static void SetLayer(GameObject go)
            {
                // Includes inactive children, so parts enabled later are already on the stage
                // layer.
                foreach (Transform c in go.GetComponentsInChildren<Transform>(true)) c.gameObject.layer = Layer;
            }

            /// <summary>
            /// Returns the camera's viewport position, 0 to 1 across the texture, which scenes turn
            /// into overlay coordinates.
            /// </summary>
            public Vector2 ToViewport(Vector3 world)
            {
                Vector3 v = cam.WorldToViewportPoint(world);
                return new Vector2(v.x, v.y);
            }

            /// <summary>
            /// The texture is released and destroyed before the root, which takes the camera and
            /// light with it. now uses DestroyImmediate for the export paths that create and free a
            /// stage within one call.
            /// </summary>
            public void Dispose(bool now = false)
            {
                if (rt != null)
                {
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                    rt = null;
                }
                if (root != null)
                {
                    if (now) UnityEngine.Object.DestroyImmediate(root);
                    else UnityEngine.Object.Destroy(root);
                }
                root = null;
            }
        }

        // ---------------------------------------------------------------- scenes

        private abstract class Scene
        {
            protected LoadingScreenUI ui;

            public abstract bool Build(LoadingScreenUI ui);
            public abstract void Tick(float t);
            public void SetUi(LoadingScreenUI u) { ui = u; }
            public virtual void Dispose() { }

            /// <summary>
            /// Builds the live stage and hooks it to the cover: the rig becomes ui.stage, which
            /// LateUpdate renders, and its texture goes into the stage image.
            /// </summary>
            protected Stage MakeStage(float yaw, float pitch, float ortho, Vector3 look)
            {
                // Rendered at the panel's real pixel size, in steps of 64.
                int px = Mathf.RoundToInt(Mathf.Clamp(ui.stageSize * PhoneLayout.Scale * 1f,
                    256f, 768f) / 64f) * 64;
                // A 320-point stage at scale 2 gives 640 pixels, exactly 10 steps of 64. 200
                // points at scale 1.5 gives 300, which rounds to 5 steps, 320. Any size is held to
                // 256..768.
                Stage s = new Stage(px, yaw, pitch, ortho, look);
                ui.stage = s;
                ui.stageImage.texture = s.rt;
                ui.stageImage.color = Color.white;
                ui.stageRt.gameObject.SetActive(true);
                return s;
            }

            // Entrance, once: a fade and a small spring into full size.
            protected void Entrance(float t)
            {
                // Fades in with smoothstep over 0.5 s. Scale grows from 0.9 to 1 over the first
                // third of a second, times a decaying cosine wobble of at most 7% that stops after
                // 1.4 s. At t 0 the panel starts at 0.9 × 0.93 ≈ 0.84.
                float u = Mathf.Clamp01(t / 0.5f);
                ui.stageCg.alpha = u * u * (3f - 2f * u);
                float e = Mathf.Exp(-6.5f * t) * Mathf.Cos(9f * t) * 0.07f;
                ui.stageRt.localScale = Vector3.one * Mathf.Lerp(0.9f, 1f, Mathf.Clamp01(t * 3f))
                    * (t < 1.4f ? 1f - e : 1f);
            }
        }

        // A 3D pet walking a circle, stopping to face the camera with a little heart.
        private class PetScene : Scene
        {
            private GameObject pet;
            private Animation anim;
            private Image heart;
            private RectTransform heartRt;

            /// <summary>
            /// Each Cycle, the pet walks for WalkLen seconds and rests for the remaining 3.5 s.
            /// Omega 0.85 rad/s means one walk covers about 3.1 radians, roughly half the circle of
            /// Radius stage units.
            /// </summary>
            private const float Cycle = 7.2f;
            private const float WalkLen = 3.7f;   // one stretch of walking, then stop
            private const float Radius = 0.26f;
            private const float Omega = 0.85f;    // rad/s around the circle
            private static readonly Vector3 Centre = Vector3.zero;
            /// <summary>
            /// The scene's camera yaw; an export replaces it with its own yaw.
            /// </summary>
            private float camYaw = 135f;

            public override bool Build(LoadingScreenUI u)
            {
                ui = u;
                // A random kind, and later a random colour, for each showing.
                string kind = PetState.Kinds[UnityEngine.Random.Range(0, PetState.Kinds.Length)];
                return BuildKind(kind, null, 0, 0f);
            }

            /// <summary>
            /// Height in stage units above the pet's origin where the heart is projected; BuildKind
            /// sets it per kind.
            /// </summary>
            private float height = 0.8f;

            // exportPx > 0 builds on an export stage, with no heart.
            public bool BuildKind(string kind, string colour, int exportPx, float exportYaw)
            {
                string cap = char.ToUpper(kind[0]) + kind.Substring(1);
                GameObject prefab = Resources.Load<GameObject>("Pets/" + cap + "/" + cap);
                if (prefab == null) { return false; }
                if (exportPx > 0) { camYaw = exportYaw; }
                // Snakes get a wider view (0.72 against 0.62). Both look at 0.34 above the stage
                // floor from 28 degrees up. An export builds on ExportStage, so it never touches
                // the live stage or image.
                Stage s = exportPx > 0
                    ? ui.ExportStage(exportPx, camYaw, 28f, kind == "snake" ? 0.72f : 0.62f, new Vector3(0f, 0.34f, 0f))
                    : MakeStage(camYaw, 28f, kind == "snake" ? 0.72f : 0.62f, new Vector3(0f, 0.34f, 0f));
                pet = UnityEngine.Object.Instantiate(prefab, s.root.transform);
                pet.transform.localPosition = Centre;
                // Every model was authored to its own scale.
                float scale = kind == "hedgehog" ? 0.85f
                    : kind == "snake" ? 0.9f
                    : kind == "cat" || kind == "owl" ? 0.9f : 0.96f;
                pet.transform.localScale = Vector3.one * scale;
                height = kind == "snake" ? 0.55f : kind == "hedgehog" ? 0.5f
                    : kind == "capybara" ? 0.7f : 0.85f;

                string[] cols = PetState.ColoursOf(kind);
                // A null colour is chosen at random; a colour without a texture falls back to the
                // kind's first colour.
                if (colour == null) { colour = cols[UnityEngine.Random.Range(0, cols.Length)]; }
                Texture2D tex = Resources.Load<Texture2D>("Pets/" + cap + "/T_" + cap + "_" + colour)
                    ?? Resources.Load<Texture2D>("Pets/" + cap + "/T_" + cap + "_" + cols[0]);
                Material mat = Resources.Load<Material>("Furniture3D/CozyCatCafe/Materials/T_CatCafe_Atlas");
                if (mat != null)
                {
                    Material m = new Material(mat);
                    if (tex != null)
                    {
                        m.mainTexture = tex;
                        if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                    }
                    foreach (Renderer r in pet.GetComponentsInChildren<Renderer>()) r.sharedMaterial = m;
                }
                Stage.SetLayer(pet);

                anim = pet.GetComponentInChildren<Animation>();
                if (anim != null) { anim.playAutomatically = false; anim.Stop(); }
                // The heart is an overlay sprite for the live cover only; exports render the model
                // alone.
                if (exportPx <= 0) { BuildHeart(); }
                return true;
            }

            private void BuildHeart()
            {
                heartRt = R(ui.overlayRt, "Heart");
                heartRt.anchorMin = heartRt.anchorMax = new Vector2(0.5f, 0.5f);
                // Sized to 20% of the stage side and fully transparent until Tick shows it.
                heartRt.sizeDelta = new Vector2(ui.stageSize * 0.20f, ui.stageSize * 0.20f);
                heart = heartRt.gameObject.AddComponent<Image>();
                heart.sprite = PetMoodIcons.Get("heart");
                heart.raycastTarget = false;
                heart.color = new Color(1f, 1f, 1f, 0f);
            }

            // Samples up to two clips at given times and weights into one pose.
            private void Pose(string a, float ta, float wa, string b, float tb, float wb)
            {
                // Every state is disabled first, so only the one or two requested ones contribute.
                // After Sample they are disabled again, and the Animation never advances on its
                // own. Missing clips are skipped, and a clip of length 0 is sampled at 0.
                if (anim == null) { return; }
                foreach (AnimationState st in anim) { st.enabled = false; }
                AnimationState sa = anim[a];
                AnimationState sb = b != null ? anim[b] : null;
                if (sa != null)
                {
                    sa.enabled = true; sa.weight = wa;
                    sa.time = sa.length > 0f ? Mathf.Repeat(ta, sa.length) : 0f;
                }
                if (sb != null)
                {
                    sb.enabled = true; sb.weight = wb;
                    sb.time = sb.length > 0f ? Mathf.Repeat(tb, sb.length) : 0f;
                }
                anim.Sample();
                if (sa != null) { sa.enabled = false; }
                if (sb != null) { sb.enabled = false; }
            }

            // Each cycle walks WalkLen seconds around the circle, turns to the camera, and turns
            // back just before the next cycle.
            public void Evaluate(float t, out Vector3 pos, out float yaw,
                out float walkW, out float happyT, out float sincePop)
            {
                // n counts whole cycles and m is the time into the current one. d accumulates only
                // walking time, so the pet resumes where it stopped: at t 10, n is 1, m is 2.8 and
                // d = (3.7 + 2.8) × 0.85 = 5.525 rad.
                int n = Mathf.FloorToInt(t / Cycle);
                float m = t - n * Cycle;
                float d = (n * WalkLen + Mathf.Min(m, WalkLen)) * Omega;
                pos = Centre + new Vector3(Mathf.Cos(d), 0f, Mathf.Sin(d)) * Radius;
                Vector3 tangent = new Vector3(-Mathf.Sin(d), 0f, Mathf.Cos(d));
                // The walking heading follows the circle's tangent at d.
                float walk = Mathf.Atan2(tangent.x, tangent.z) * Mathf.Rad2Deg;
                float toCamera = camYaw + 180f;
                // turn rises from 0 to 1 between m 3.4 and 3.95 and falls back over the last 0.55
                // s of the cycle. The pet faces the camera from 3.95 to 6.65 s and starts the next
                // walk along its path.
                float turn = Smooth(Mathf.InverseLerp(3.4f, 3.95f, m))
                    * (1f - Smooth(Mathf.InverseLerp(Cycle - 0.55f, Cycle, m)));
                yaw = Mathf.LerpAngle(walk, toCamera, turn);
                walkW = 1f - turn;
                // happyT counts from 3.8 s into the cycle. sincePop is negative until 4.05 s, when
                // the heart starts.
                happyT = Mathf.Max(0f, m - 3.8f);
                sincePop = m - 4.05f;
            }

            /// <summary>
            /// Clamped smoothstep: 0 at or below 0, 1 at or above 1, and 0.5 at 0.5.
            /// </summary>
            private static float Smooth(float x)
            {
                x = Mathf.Clamp01(x);
                return x * x * (3f - 2f * x);
            }

            public void Apply(float t)
            {
                Evaluate(t, out Vector3 pos, out float yaw, out float walkW,
                    out float happyT, out float sincePop);
                pet.transform.localPosition = pos;
                pet.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

                // Happy where the model has it, Idle otherwise.
                string idle = anim != null && anim["Idle"] != null ? "Idle" : null;
                string happy = anim != null && anim["Happy"] != null ? "Happy" : idle;
                // Walk plays at 0.55 speed, weighted by walkW. The second clip takes the rest of
                // the weight: Happy, or Idle where there is no Happy, once happyT is positive, and
                // Idle before that. While walkW is 1, no second clip is sampled.
                Pose("Walk", t * 0.55f, walkW, walkW < 1f ? (happyT > 0f ? happy : idle) : null, happyT, 1f - walkW);
            }

            // One frame of the walk clip at fraction f, facing heading.
            public void ApplyExport(float f, float heading)
            {
                // Pet at the centre, turned to heading, with the walk clip at fraction f of its
                // length: f 0.5 on a 1.2 s clip samples 0.6 s. A model without Walk uses length 1.
                pet.transform.localPosition = Centre;
                pet.transform.localRotation = Quaternion.Euler(0f, heading, 0f);
                float len = anim != null && anim["Walk"] != null ? anim["Walk"].length : 1f;
                Pose("Walk", f * len, 1f, null, 0f, 0f);
            }

            // The walk clip's length, read at run time.
            public float WalkLength()
            {
                // 0 when the model has no Walk clip.
                return anim != null && anim["Walk"] != null ? anim["Walk"].length : 0f;
            }

            public override void Tick(float t)
            {
                if (pet == null) return;
                Entrance(t);
                Apply(t);
                if (heart == null) { return; }

                Evaluate(t, out Vector3 pos, out float yaw, out float walkW,
                    out float happyT, out float since);
                // The heart is visible for 2.9 s after sincePop reaches 0, that is from 4.05 to
                // 6.95 s of each cycle.
                if (since < 0f || since > 2.9f)
                {
                    heart.color = new Color(1f, 1f, 1f, 0f);
                    return;
                }
                // Pops in with a springy overshoot, rises, then fades.
                float pop = 1f - Mathf.Exp(-7.5f * since) * Mathf.Cos(12f * since);
                // pop overshoots 1 with a damped cosine; leave fades the alpha from 1 to 0 between
                // 2.2 and 2.9 s.
                float leave = 1f - Smooth(Mathf.InverseLerp(2.2f, 2.9f, since));
                // The point height above the pet is projected through the stage camera. Viewport
                // 0.5 maps to the overlay centre, so (v - 0.5) × stageSize gives the position. The
                // heart sits 7% of the stage above that point and rises another 7% with a small
                // sway.
                Vector2 v = ui.stage.ToViewport(ui.stage.root.transform.position
                    + pos + new Vector3(0f, height, 0f));
                float w = ui.stageSize;
                float travel = Smooth(since / 2.9f) * w * 0.07f + Mathf.Sin(since * 3.2f) * w * 0.006f;
                heartRt.anchoredPosition = new Vector2(
                    (v.x - 0.5f) * w,
                    (v.y - 0.5f) * w + w * 0.07f + travel);
                heartRt.localScale = Vector3.one * Mathf.Max(0f, pop);
                heart.color = new Color(1f, 1f, 1f, leave);
            }

            public override void Dispose()
            {
                // Only the pet is destroyed here; DisposeScene clears the stage and the overlay
                // heart.
                if (pet != null) UnityEngine.Object.Destroy(pet);
            }
        }

        // The player's own character, or a default one, swaying and waving.
        private class AvatarScene : Scene
        {
            private GameObject root;
            private Character3DDirect ch;
            /// <summary>
            /// nextLayers throttles layer reapplying to every 0.25 s, nextWave is the scene time of
            /// the next wave attempt, and readyFrames counts consecutive frames with a renderer.
            /// </summary>
            private float nextLayers;
            private float nextWave = 0.7f;
            private bool framed;
            private float yawBase = -18f;
            private int readyFrames;

            public override bool Build(LoadingScreenUI u)
            {
                ui = u;
                // Starting framing: camera at yaw 0, pitched 6 degrees, looking 0.95 units up,
                // until the body's bounds replace it.
                Stage s = MakeStage(0f, 6f, 1.05f, new Vector3(0f, 0.95f, 0f));

                // The player's own character when they have one; the default otherwise.
                string json = PlayerPrefs.GetString("player_character", "");
                CharacterCustomization cust = null;
                if (!string.IsNullOrEmpty(json))
                {
                    // Stored JSON that fails to parse falls back to the default character instead
                    // of failing the scene.
                    try { cust = JsonUtility.FromJson<CharacterCustomization>(json); }
                    catch (Exception) { cust = null; }
                }
                if (cust == null) { cust = CharacterCustomization.Default(); }

                root = new GameObject("LoadingAvatar");
                root.transform.SetParent(s.root.transform, false);
                root.transform.localRotation = Quaternion.Euler(0f, yawBase, 0f);
                ch = root.AddComponent<Character3DDirect>();
                ch.SetCustomization(cust);
                Stage.SetLayer(root);
                return true;
            }

            public override void Tick(float t)
            {
                if (root == null) return;
                Entrance(t);
                // Parts load in over time, so the layer is reapplied regularly.
                if (Time.unscaledTime >= nextLayers) { Stage.SetLayer(root); nextLayers = Time.unscaledTime + 0.25f; }

                // Frame on the body once it has one.
                if (!framed)
                {
                    // Two consecutive frames with a renderer before the bounds are trusted.
                    if (root.GetComponentInChildren<Renderer>() == null) { readyFrames = 0; }
                    else { readyFrames++; }
                    Bounds b = ch.GetBounds();
                    // Once trusted and taller than 0.3, the body fits the camera: orthographic
                    // half-height is 0.62 of the figure, so a 1.6-unit figure gets 0.992 and fills
                    // about 81% of the frame height. The camera centres 2% above the bounds'
                    // middle. Framing happens once.
                    if (readyFrames >= 2 && b.size.y > 0.3f)
                    {
                        framed = true;
                        float figure = b.size.y;
                        ui.stage.cam.orthographicSize = figure * 0.62f;
                        float centreY = b.center.y - ui.stage.root.transform.position.y;
                        Quaternion rot = ui.stage.cam.transform.rotation;
                        ui.stage.cam.transform.position =
                            ui.stage.root.transform.position
                            + new Vector3(0f, centreY + figure * 0.02f, 0f)
                            - rot * Vector3.forward * 12f;
                    }
                }

                // Sways ±14 degrees around the base yaw, one full sway every 2π/0.7 ≈ 9 s.
                root.transform.localRotation = Quaternion.Euler(0f, yawBase + Mathf.Sin(t * 0.7f) * 14f, 0f);
                // Waves only after framing and when the character is not busy. A refused wave
                // retries in 0.5 s; an accepted one waits 3.6 s.
                if (framed && t >= nextWave && !ch.IsBusy)
                {
                    if (CharacterActs.Perform(ch, "wave", -1f))
                    {
                        nextWave = t + 3.6f;
                    }
                    else
                    {
                        nextWave = t + 0.5f;
                    }
                }
            }

            public override void Dispose()
            {
                if (root != null) UnityEngine.Object.Destroy(root);
            }
        }

        // The record player turning slowly, notes drifting up off it.
        private class JukeboxScene : Scene
        {
            private GameObject model;
            private const int NoteCount = 5;
            private const float NoteCycle = 3.8f;

            public override bool Build(LoadingScreenUI ui)
            {
                this.ui = ui;
                return BuildModel(0, 0f);
            }

            public bool BuildModel(int exportPx, float yaw)
            {
                // The record player's catalog entry supplies the prefab path, scale, stretch and
                // rotation. A missing entry or prefab makes Build fail, which falls back to a tip.
                FurnitureData juke = FurnitureCatalog.Get("cafe_record_player");
                if (juke == null) { return false; }
                GameObject prefab = Resources.Load<GameObject>(juke.modelPath);
                if (prefab == null) { return false; }

                Stage s = exportPx > 0
                    ? ui.ExportStage(exportPx, 135f, 28f, 0.90f, new Vector3(0f, 0.38f, 0f))
                    : MakeStage(135f, 28f, 0.90f, new Vector3(0f, 0.38f, 0f));

                // A wrapper holds the prefab, so the catalog scale, stretch and rotation and the
                // later fit apply without changing the prefab instance's own transform.
                model = new GameObject("LoadingModel");
                model.transform.SetParent(s.root.transform, false);
                GameObject inner = UnityEngine.Object.Instantiate(prefab, model.transform);
                inner.transform.localPosition = Vector3.zero;
                model.transform.localScale = Vector3.one * juke.modelScale;
                if (juke.modelStretch != Vector3.one)
                    model.transform.localScale = Vector3.Scale(model.transform.localScale, juke.modelStretch);
                model.transform.localRotation = Quaternion.Euler(0f, juke.modelRotationOffset, 0f);
                Stage.SetLayer(model);

                // Fit the largest side to a fixed size, seat the model on the stage floor and frame it.
                bool found = false;
                Bounds b = default(Bounds);
                foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
                {
                    if (!found) { b = r.bounds; found = true; }
                    else { b.Encapsulate(r.bounds); }
                }
                if (found)
                {
                    // A largest side of 1.56 gives fit 0.5, shrinking it to 0.78. Bounds are
                    // measured again after scaling, because renderer bounds are in world space and
                    // the scale changed them.
                    float largest = Mathf.Max(b.size.x, b.size.y, b.size.z);
                    float fit = largest > 0.01f ? 0.78f / largest : 1f;
                    model.transform.localScale *= fit;

                    b = default(Bounds);
                    found = false;
                    foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
                    {
                        if (!found) { b = r.bounds; found = true; }
                        else { b.Encapsulate(r.bounds); }
                    }
                    Vector3 seat = s.root.transform.position;
                    // Moves the model so its bounds are centred over the stage origin, with their
                    // bottom on the stage floor.
                    model.transform.position += new Vector3(seat.x - b.center.x, seat.y - b.min.y, seat.z - b.center.z);
                    // topY, the fitted height, is where the notes start.
                    topY = b.size.y;
                    // The camera looks at half the model height, with a half-height of 0.95 times
                    // the model height but at least 0.55: a 0.5-unit model gets 0.55 and a
                    // 0.78-unit one about 0.74.
                    s.cam.transform.position = seat + new Vector3(0f, b.size.y * 0.5f, 0f)
                        - s.cam.transform.rotation * Vector3.forward * 12f;
                    s.cam.orthographicSize = Mathf.Max(0.55f, b.size.y * 0.5f * 1.9f);
                    // The export yaw turns the model after framing, around the same seat, so the
                    // framing does not change with the yaw.
                    if (yaw != 0f) { model.transform.RotateAround(seat, Vector3.up, yaw); }
                }

                // Exports stop before any overlay notes are created.
                if (exportPx > 0) { return true; }

                Sprite noteA = MusicNotes.NoteSprite(false), noteB = MusicNotes.NoteSprite(true);
                for (int i = 0; i < NoteCount; i++)
                {
                    RectTransform rt = R(ui.overlayRt, "Note" + i);
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    float size = ui.stageSize * 0.11f;
                    rt.sizeDelta = new Vector2(size, size);
                    Image img = rt.gameObject.AddComponent<Image>();
                    // Sprites alternate between the two notes, and all start invisible.
                    img.sprite = (i % 2 == 0) ? noteA : noteB;
                    img.raycastTarget = false;
                    img.color = new Color(1f, 1f, 1f, 0f);
                    notes.Add(rt);
                    noteImgs.Add(img);
                }
                return true;
            }

            private readonly List<RectTransform> notes = new List<RectTransform>();
            private readonly List<Image> noteImgs = new List<Image>();
            private float topY = 0.8f;
            /// <summary>
            /// 22 degrees per second, a full turn in about 16 s.
            /// </summary>
            public float DegPerSecond = 22f;

            public override void Tick(float t)
            {
                if (model == null) return;
                Entrance(t);

                // Spin around the stage's vertical axis.
                Vector3 centre = ui.stage.root.transform.position;
                // Rotation uses the frame delta, not scene time, so it accumulates on top of the
                // catalog rotation.
                model.transform.RotateAround(centre, Vector3.up, DegPerSecond * Time.unscaledDeltaTime);

                float w = ui.stageSize;
                Vector2 basev = ui.stage.ToViewport(centre + new Vector3(0f, topY * 0.95f, 0f));
                for (int i = 0; i < notes.Count; i++)
                {
                    // Each note runs its own NoteCycle, offset by a fifth of a cycle, so the five
                    // notes are evenly spaced. life fades a note in over the first 14% of its
                    // cycle, and fade takes it out over the last 38%.
                    float phase = Mathf.Repeat(t / NoteCycle + (float)i / NoteCount, 1f);
                    float life = Mathf.Clamp01(phase / 0.14f);
                    float fade = Mathf.Clamp01((1f - phase) / 0.38f);
                    // rise is a springy scale-in that overshoots 1 and is clamped to 1.15.
                    float rise = 1f - Mathf.Exp(-9f * phase * NoteCycle * 0.25f) * Mathf.Cos(14f * phase * 1.2f);
                    float sway = Mathf.Sin(phase * 6.28f * 1.3f + i * 1.7f) * w * 0.05f;
                    // fan spreads the notes sideways by 4.5% of the stage per step from the
                    // middle: indices 0 to 4 sit at -9%, -4.5%, 0, 4.5% and 9%. Over a cycle they
                    // climb 34% of the stage width from just under the model's top.
                    float fan = (i - (NoteCount - 1) / 2f) * w * 0.045f;
                    notes[i].anchoredPosition = new Vector2((basev.x - 0.5f) * w + sway + fan,
                                                            (basev.y - 0.5f) * w + phase * w * 0.34f);
                    notes[i].localScale = Vector3.one * Mathf.Clamp(rise, 0f, 1.15f);
                    notes[i].localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(phase * 5f + i) * 10f);

                    Color c = (i % 2 == 0) ? new Color(1f, 0.82f, 0.46f) : new Color(1f, 0.95f, 0.82f);
                    c.a = life * fade * 0.95f;
                    noteImgs[i].color = c;
                }
            }

            public override void Dispose()
            {
                if (model != null) UnityEngine.Object.Destroy(model);
            }
        }

        // A tip card, changing every few seconds.
        private class TipScene : Scene
        {
            private int index;
            private float shownSince;
            /// <summary>
            /// Each tip stays 6 s. It fades in over the first 0.5 s while sliding up 14 points, and
            /// fades out over the last 0.5 s.
            /// </summary>
            private const float Each = 6f;
            private readonly string spec;
            public TipScene(string spec) { this.spec = spec; }

            public override bool Build(LoadingScreenUI ui)
            {
                this.ui = ui;
                // A spec of "tip:3" shows tip 3, clamped into range; anything else draws from the
                // bag. The stage image is hidden, because this scene has no 3D stage.
                if (spec != null && spec.StartsWith("tip:") && int.TryParse(spec.Substring(4), out int want))
                    index = Mathf.Clamp(want, 0, Tips.Length - 1);
                else index = NextTip();
                ui.tipPanel.gameObject.SetActive(true);
                ui.stageRt.gameObject.SetActive(false);
                Apply();
                return true;
            }

            private void Apply()
            {
                ui.tipTitle.text = Tips[index].title;
                ui.tipBody.text = TipBody(index);
                ui.tipCount.text = "Tip " + (index + 1) + " of " + Tips.Length;
                // Rebuilding at once lets the card take the new text's height this frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(ui.tipPanel);
            }

            public override void Tick(float t)
            {
                float e = t - shownSince;
                float turn = Mathf.Clamp01(e / 0.5f);
                turn = turn * turn * (3f - 2f * turn);
                float fade = 1f - Mathf.Clamp01((e - (Each - 0.5f)) / 0.5f);
                ui.tipCg.alpha = turn * fade;
                Vector2 at = ui.stageRt.anchoredPosition;
                ui.tipPanel.anchoredPosition = new Vector2(0f, at.y + (1f - turn) * -14f);

                // After the full 6 s, the next tip from the bag is applied, and its timer restarts
                // at the current scene time.
                if (e >= Each)
                {
                    shownSince = t;
                    index = NextTip();
                    Apply();
                }
            }
        }

        // ---------------------------------------------------------------- hooks

        private static Sprite pillSprite, glowSprite;

        // Tool hooks by name: show, progress, join, hide, state, export and tips.
        public static bool TryHandle(string name, string value, out string result)
        {
            // Returns false only for names without the loading: prefix or an unknown loading:
            // name; handled names always set a result.
            result = null;
            if (name == null || !name.StartsWith("loading:")) { return false; }
            value = value ?? "";
            switch (name)
            {
                case "loading:show":
                {
                    if (!Ensure()) { result = "{\"error\":\"no canvas\"}"; return true; }
                    // The show hook restarts the cover from Off every time.
                    inst.ForceOff();
                    // pet|avatar|jukebox|tip[:n] fixes the scene.
                    string spec = value.Trim().ToLowerInvariant();
                    inst.fixedSpec = null; inst.fixedSceneKind = -1;
                    // Accepts names or their numbers 0 to 2. "tip" alone picks a random tip, and
                    // "tip:5" a specific one.
                    if (spec == "pet" || spec == "0") { inst.fixedSceneKind = KindPet; }
                    else if (spec == "avatar" || spec == "1") { inst.fixedSceneKind = KindAvatar; }
                    else if (spec == "jukebox" || spec == "2") { inst.fixedSceneKind = KindJukebox; }
                    else if (spec.StartsWith("tip")) { inst.fixedSceneKind = KindTip; inst.fixedSpec = spec.Contains(":") ? spec : null; }
                    inst.held = true;                 // visible for tools, no watch behind it
                    inst.heldProgress = 0.45f;
                    // Set to Pending so that Show's switch to Shown follows the normal path. held
                    // keeps Update from reading readiness, and the bar heads to 0.45 until a
                    // progress call changes it.
                    inst.mode = Mode.Pending;
                    inst.beganAt = Time.unscaledTime;
                    inst.boot = false;
                    inst.shown = 0f;
                    inst.Show();
                    result = "{\"ok\":true}";
                    return true;
                }
                case "loading:progress":
                {
                    if (inst != null)
                    {
                        // Affects the bar only while held. A value of "0.8" sets the target to
                        // 0.8, parsed with the invariant culture.
                        inst.heldProgress = float.Parse(value, CultureInfo.InvariantCulture);
                    }
                    result = "{\"ok\":true}";
                    return true;
                }
                case "loading:join":
                {
                    // Joins the first public room other than the current one.
                    GameManager gm = FindGm();
                    SupabaseClient sb = SupabaseClient.Instance;
                    if (gm == null || sb == null) { result = "{\"error\":\"no game\"}"; return true; }
                    // The join happens later, in the callback, after this hook has already
                    // returned ok. It joins the first room whose id differs from the current one,
                    // or none if there is no such room.
                    sb.GetPublicRooms(rooms =>
                    {
                        foreach (RoomData r in rooms)
                        {
                            if (r == null || string.IsNullOrEmpty(r.id)) { continue; }
                            if (gm.CurrentRoomData != null && r.id == gm.CurrentRoomData.id) { continue; }
                            gm.JoinRoom(r);
                            return;
                        }
                    }, null);
                    result = "{\"ok\":true}";
                    return true;
                }
                case "loading:hide":
                {
                    if (inst != null)
                    {
                        inst.held = false;
                        // A held cover in Shown starts its fade at once, and Update finishes it.
                        // In any other mode the cover is only released from the hold.
                        if (inst.mode == Mode.Shown) { inst.mode = Mode.Out; inst.outAt = Time.unscaledTime; }
                    }
                    result = "{\"ok\":true}";
                    return true;
                }
                case "loading:state":
                {
                    // For example {"mode":"Shown","scene":"PetScene","progress":0.450,"last":0}.
                    result = "{\"mode\":\"" + (inst == null ? "Off" : inst.mode.ToString())
                        + "\",\"scene\":\"" + (inst != null && inst.scene != null ? inst.scene.GetType().Name : "")
                        + "\",\"progress\":" + (inst == null ? 0f : inst.shown).ToString("0.000", CultureInfo.InvariantCulture)
                        + ",\"last\":" + lastKind + "}";
                    return true;
                }
                case "loading:export":
                {
                    result = Export(value);
                    // Image results are bare base64, so they are wrapped; errors and petlen
                    // already start with a brace.
                    if (!result.StartsWith("{")) { result = "{\"png\":\"" + result + "\"}"; }
                    return true;
                }
                case "loading:tips":
                {
                    // Quotes in bodies become single quotes to keep the JSON strings closed;
                    // titles are added as they are.
                    StringBuilder sb = new StringBuilder("[");
                    for (int i = 0; i < Tips.Length; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append("{\"t\":\"").Append(Tips[i].title).Append("\",\"b\":\"")
                            .Append(TipBody(i).Replace("\"", "'")).Append("\"}");
                    }
                    result = sb.Append(']').ToString();
                    return true;
                }
            }
            return false;
        }

        // Renders one scene model off screen and returns it as base64 PNG, or a JSON error.
        //   pet|<kind>|<colour>|<fraction>[|<px>[|<heading>]]
        //   petlen|<kind>
        //   jukebox|<yaw>[|<px>]
        //   grp|<command>|<json>
        public static string Export(string spec)
        {
            // Group commands keep their own static stage and bypass the temporary component below.
            if (spec != null && spec.StartsWith("grp|")) { return GroupExport(spec); }
            GameObject go = new GameObject("LoadingExport", typeof(RectTransform));
            try
            {
                LoadingScreenUI ui = go.AddComponent<LoadingScreenUI>();
                // A throwaway LoadingScreenUI gives the scenes a ui to build on. Disabling it
                // keeps Update and LateUpdate from running on it.
                ui.enabled = false;   // nothing here may Update
                string[] p = (spec ?? "").Split('|');
                if (p[0] == "pet")
                {
                    PetScene scene = new PetScene();
                    scene.SetUi(ui);
                    // Defaults are heading 135 and 256 pixels. The camera yaw is always 135 here;
                    // the heading turns only the pet.
                    float heading = p.Length > 5 ? float.Parse(p[5], CultureInfo.InvariantCulture) : 135f;
                    int px = p.Length > 4 ? int.Parse(p[4]) : 256;
                    if (!scene.BuildKind(p[1], p[2], px, 135f)) { return "{\"error\":\"no model\"}"; }
                    float f = float.Parse(p[3], CultureInfo.InvariantCulture);
                    scene.ApplyExport(f, heading);
                }
                else if (p[0] == "petlen")
                {
                    // The walk clip's length in this client, as JSON.
                    PetScene scene = new PetScene();
                    scene.SetUi(ui);
                    if (!scene.BuildKind(p[1], null, 64, 135f)) { return "{\"error\":\"no model\"}"; }
                    float len = scene.WalkLength();
                    // Only the length is needed, so the 64-pixel stage is freed without rendering.
                    ui.exportStage.Dispose(now: true);
                    return "{\"len\":" + len.ToString("0.0000", CultureInfo.InvariantCulture) + "}";
                }
                else if (p[0] == "jukebox")
                {
                    JukeboxScene scene = new JukeboxScene();
                    scene.SetUi(ui);
                    float yaw = float.Parse(p[1], CultureInfo.InvariantCulture);
                    int px = p.Length > 2 ? int.Parse(p[2]) : 256;
                    if (!scene.BuildModel(px, yaw)) { return "{\"error\":\"no model\"}"; }
                }
                else { return "{\"error\":\"unknown export\"}"; }

                // The stage camera never enables, so it renders here exactly like LateUpdate.
                Stage s = ui.exportStage;
                s.Render();

                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = s.rt;
                // Export stages are square, so px serves as both sides.
                Texture2D tex = new Texture2D(s.px, s.px, TextureFormat.ARGB32, false);
                tex.ReadPixels(new Rect(0, 0, s.px, s.px), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                byte[] png = tex.EncodeToPNG();
                UnityEngine.Object.Destroy(tex);
                // The stage is freed at once here, and the temporary object in finally, on every
                // return path.
                s.Dispose(now: true);
                return Convert.ToBase64String(png);
            }
            catch (Exception e) { return "{\"error\":\"" + e.Message.Replace("\"", "'") + "\"}"; }
            finally { UnityEngine.Object.Destroy(go); }
        }

        // ---------------------------------------------------------------- assets

        private static Sprite Pill()
        {
            if (pillSprite != null) return pillSprite;
            // A 16×16 white disc with alpha = clamp(7.5 + 0.5 - distance) from the centre at 7.5.
            // Pixels inside the radius are opaque, the rim is anti-aliased over one pixel, and the
            // corners are clear. The 7-pixel borders slice it into caps and a stretchable middle.
            const int n = 16;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[n * n];
            // Slice border ~ half the height keeps a 6px bar a pill, not a soft rectangle.
            float c = (n - 1) * 0.5f;
            float r = c;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    float a = Mathf.Clamp01(r + 0.5f - d);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            pillSprite = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, new Vector4(7, 7, 7, 7));
            return pillSprite;
        }

        private static Sprite Glow()
        {
            if (glowSprite != null) return glowSprite;
            // A 128×128 radial falloff: smoothstep of 1 minus the distance over the radius, giving
            // 1 at the centre, 0.5 halfway out and 0 at the edge and beyond.
            const int n = 128;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[n * n];
            float c = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            glowSprite = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            return glowSprite;
        }

        /// <summary>
        /// Every UI node is created this way: a new object with a RectTransform, parented without
        /// keeping its world position, so it takes its parent's local space.
        /// </summary>
        private static RectTransform R(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }
    }
}
