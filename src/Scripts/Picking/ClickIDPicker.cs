/*
 * Picks the clickable object under a screen point by drawing each visible renderer into an
 * offscreen target in a flat colour that encodes an owner id, then reading back a small block of
 * pixels around the cursor. TryPick calls RenderIds, which sizes the buffers and assigns ids and
 * materials, then reads the block, decodes colours to ids and hands the grid to
 * ClickPickMath.Resolve to choose a hit within its kind's tolerance. Ids, colours and materials
 * persist in static dictionaries across calls, while the owner map is rebuilt on every render.
 * Dump draws the same buffer as a text map, and ClickOutcome holds the last click's result and
 * pick timing.
 */
using System;
using System.Collections.Generic;
using NorsaVia.Character;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Pets;
using NorsaVia.UI;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorsaVia.Picking
{
    public struct ClickPick
    {
        /// <summary>
        /// True once the buffer was actually rendered and read; false when no camera or graphics
        /// device was available.
        /// </summary>
        public bool sampled;
        public FurnitureObject furniture;
        public Character3DDirect character;
        public RemotePlayer remotePlayer;
        public PetActor pet;
        public float distancePx;   // how far past the cursor the returned hit was, 0 = under it

        // Set when the pixel under the cursor is not clear. Distinct from a clean miss.
        public bool blocked;

        /// <summary>
        /// A remotePlayer is only ever set alongside character, so it is not checked here.
        /// </summary>
        public bool IsClickable => furniture != null || character != null || pet != null;
    }

    public static class ClickIDPicker
    {
        /// <summary>
        /// Sixteen levels in each of three channels give 16 × 16 × 16 = 4096 distinct colours,
        /// which caps the id count.
        /// </summary>
        private const int MaxOwners = 4096;

        // Ids are coded in steps of 16 per channel; a decode accepts a summed channel
        // difference of up to 8.
        private const int ColourTolerance = 8;

        /// <summary>
        /// Per-frame cache of the last query, so repeated calls in one frame for the same point
        /// skip a second render.
        /// </summary>
        private static int lastFrame = -1;
        private static Vector2 lastPos;
        private static ClickPick lastPick;
        private static bool lastTouch;
        private static Texture2D blockTex;
        private static bool lastSampled;

        /// <summary>
        /// When zero or more, replaces the tolerance-derived search reach in pixels.
        /// </summary>
        public static int DebugForceReach = -1;

        public static bool TryPick(Vector2 screenPos, out ClickPick pick) => TryPick(screenPos, false, out pick);

        // Renders the ID buffer once per frame and searches the block around the cursor for
        // the closest owner within its kind's tolerance.
        public static bool TryPick(Vector2 screenPos, bool touch, out ClickPick pick)
        {
            pick = default;
            int frame = Time.frameCount;
            // A cached answer is reused only in the same frame, for the same pointer type and
            // within one pixel of the cached point.
            if (frame == lastFrame && touch == lastTouch && (lastPos - screenPos).sqrMagnitude < 1f)
            {
                pick = lastPick;
                return lastSampled;
            }

            var cam = Camera.main;
            if (cam == null || !Application.isPlaying || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
                || cam.pixelWidth <= 0 || cam.pixelHeight <= 0)
            {
                // The failure is cached too, so further calls this frame return false at once.
                lastFrame = frame; lastPos = screenPos; lastTouch = touch; lastSampled = false;
                return false;
            }
            lastFrame = frame; lastPos = screenPos; lastTouch = touch; lastSampled = true;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Must run before rt is used below: EnsureBuffers inside it creates or resizes rt to
            // the camera's pixel size.
            var owners = RenderIds(cam);

            float ratio = PhoneLayout.PixelRatio;
            float tolChar = ClickPickMath.Tolerance(PickKind.Character, touch) * ratio;
            float tolFurn = ClickPickMath.Tolerance(PickKind.Furniture, touch) * ratio;
            // The block must cover the larger tolerance; for example touch at pixel ratio 2 gives
            // max(20, 14) = 20, so a block up to 41 × 41 pixels, while a mouse at ratio 1 gives
            // reach 3 and 7 × 7.
            int reach = DebugForceReach >= 0 ? DebugForceReach : Mathf.CeilToInt(Mathf.Max(tolChar, tolFurn));
            int cx = Mathf.Clamp((int)screenPos.x, 0, rt.width - 1);
            int cy = Mathf.Clamp((int)screenPos.y, 0, rt.height - 1);
            // Clipping at the screen edges makes the block smaller and off-centre there, which is
            // why Resolve gets the centre relative to the block.
            int x0 = Mathf.Max(0, cx - reach), y0 = Mathf.Max(0, cy - reach);
            int x1 = Mathf.Min(rt.width - 1, cx + reach), y1 = Mathf.Min(rt.height - 1, cy + reach);
            int w = x1 - x0 + 1, h = y1 - y0 + 1;

            // One ReadPixels over the whole block rather than one per sample.
            var cols = ReadBlock(x0, y0, w, h);

            // Each distinct colour is decoded once: an owner's id, 0 for an occluder,
            // -1 for clear.
            var ids = new int[w * h];
            var colourId = new Dictionary<int, int>();
            bool hash = false;
            for (int i = 0; i < ids.Length; i++)
            {
                var c = cols[i];
                int key = c.r | (c.g << 8) | (c.b << 16) | (c.a << 24);
                if (!colourId.TryGetValue(key, out int id))
                {
                    // A colour that decodes to no owner counts as occluder when it is opaque and
                    // as clear when its alpha is 0, the value the target was cleared to.
                    id = DecodeId(c, owners, out int decoded) ? decoded : (c.a > 0 ? 0 : -1);
                    colourId[key] = id;
                }
                ids[i] = id;
            }
            // Records whether the centre pixel holds anything, owner or occluder; Resolve searches
            // neighbours only when it is clear.
            hash = ids[(cy - y0) * w + (cx - x0)] != -1;

            int maxOwner = 0;
            foreach (var k in owners.Keys) if (k > maxOwner) maxOwner = k;
            // Indexed directly by id, so it is sized by the largest id drawn this frame; ids from
            // earlier frames that were not drawn keep kind 0.
            var kindById = new int[maxOwner + 1];
            foreach (var kv in owners) kindById[kv.Key] = (int)KindOf(kv.Value);

            int hitId = ClickPickMath.Resolve(ids, w, h, cx - x0, cy - y0, kindById, tolChar, tolFurn, out float dist);
            pick.sampled = true;
            pick.blocked = hash;
            // Resolve returns 0 both for a miss and for an occluder under the cursor, so only a
            // positive id maps to an owner.
            if (hitId > 0)
            {
                pick.distancePx = dist;
                var owner = owners[hitId];
                switch (owner)
                {
                    case FurnitureObject f: pick.furniture = f; break;
                    case PetActor pa: pick.pet = pa; break;
                    case Character3DDirect ch:
                        pick.character = ch;
                        // The remote player is looked up on the character's ancestors and stays
                        // null for an avatar without one.
                        pick.remotePlayer = ch.GetComponentInParent<RemotePlayer>();
                        break;
                }
            }
            // -1 marks a pick that returned no owner.
            ClickOutcome.LastPickDistancePx = hitId > 0 ? dist : -1f;
            ClickOutcome.LastPickMs = (float)sw.Elapsed.TotalMilliseconds;
            lastPick = pick;
            return true;
        }

        private static PickKind KindOf(UnityEngine.Object owner)
        {
            switch (owner)
            {
                case FurnitureObject _: return PickKind.Furniture;
                case PetActor _: return PickKind.Pet;
                default: return PickKind.Character;
            }
        }

        // One ReadPixels for the whole sampling block, not one per sample.
        private static Color32[] ReadBlock(int x, int y, int w, int h)
        {
            // The texture is reused while the block size stays the same and recreated when edge
            // clipping changes it.
            if (blockTex == null || blockTex.width != w || blockTex.height != h)
            {
                if (blockTex != null) UnityEngine.Object.Destroy(blockTex);
                blockTex = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            }
            // The previous active render texture is restored so other reads and rendering are
            // unaffected.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            blockTex.ReadPixels(new Rect(x, y, w, h), 0, 0);
            RenderTexture.active = prev;
            return blockTex.GetPixels32();
        }

        private static RenderTexture rt;
        private static Shader idShader;
        private static Material occluderMaterial;
        private static readonly Dictionary<UnityEngine.Object, int> ownerIds = new Dictionary<UnityEngine.Object, int>();
        private static readonly Dictionary<int, Material> idMaterials = new Dictionary<int, Material>();
        private static readonly Dictionary<int, Color32> idColors = new Dictionary<int, Color32>();
        private static int nextId = 0;

        private static Dictionary<int, UnityEngine.Object> RenderIds(Camera cam)
        {
            // Nothing is drawn to the screen; the command buffer renders only into rt, using the
            // main camera's view and projection.
            EnsureBuffers(cam.pixelWidth, cam.pixelHeight);

            // Cleared transparent, so a miss reads back with alpha 0.
            var cb = new CommandBuffer { name = "ID pick" };
            cb.SetRenderTarget(rt);
            // Depth is cleared as well as colour, so each frame's draws start from an empty depth
            // buffer.
            cb.ClearRenderTarget(true, true, new Color(0, 0, 0, 0));
            cb.SetViewProjectionMatrices(cam.worldToCameraMatrix, cam.projectionMatrix);

            // Holds only owners drawn in this render, so decoding never matches an object that is
            // not on screen now.
            var owners = new Dictionary<int, UnityEngine.Object>();
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (SkipRenderer(r, cam)) continue;
                var owner = ResolveOwner(r);
                if (owner == null)
                {
                    // Occludes, never answers: nothing behind it is clickable.
                    cb.DrawRenderer(r, occluderMaterial);
                    continue;
                }
                int id = GetOrAssignId(owner);
                // A negative id means every colour is taken and none could be freed, so the owner
                // is drawn as an occluder.
                if (id < 0) { cb.DrawRenderer(r, occluderMaterial); continue; }
                owners[id] = owner;
                cb.DrawRenderer(r, idMaterials[id]);
            }

            Graphics.ExecuteCommandBuffer(cb);
            cb.Dispose();
            return owners;
        }

        private static void EnsureBuffers(int w, int h)
        {
            if (rt != null && (rt.width != w || rt.height != h)) { UnityEngine.Object.Destroy(rt); rt = null; }
            if (rt == null)
            {
                // Point filtering keeps the id colours from being blended between neighbouring
                // texels.
                rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
                { name = "ID pick RT", filterMode = FilterMode.Point };
            }
            if (idShader == null)
            {
                idShader = Shader.Find("Hidden/NorsaVia/IDFlat");
                // Created once with the shader; its opaque black sits 24 away from the nearest id
                // colour (8, 8, 8), so it never decodes as an owner.
                occluderMaterial = new Material(idShader) { hideFlags = HideFlags.HideAndDontSave };
                occluderMaterial.SetColor("_IDColor", Color.black);
            }
        }

        private static bool SkipRenderer(Renderer r, Camera cam)
        {
            if (IgnoredType(r)) return true;
            // Layers the camera does not draw cannot be clicked.
            return (cam.cullingMask & (1 << r.gameObject.layer)) == 0;
        }

        /// <summary>
        /// Ignored renderers are neither drawn nor able to hide anything behind them.
        /// </summary>
        public static bool IgnoredType(Renderer r)
        {
            // Particles, lines and trails are translucent and never occlude.
            if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) return true;
            // TextMeshPro text never writes the ID buffer, so a bubble cannot hide the body behind it.
            if (r.GetType().Namespace == "TMPro") return true;
            // Anything under a Canvas is UI, never a 3D body. Screen-space UI is not a Renderer.
            return r.GetComponentInParent<Canvas>(true) != null;
        }

        /// <summary>
        /// Checked in order: a furniture ancestor wins over a pet, and a pet over a character, so a
        /// pet parented under furniture counts as furniture.
        /// </summary>
        public static UnityEngine.Object ResolveOwner(Renderer r)
        {
            var f = r.GetComponentInParent<FurnitureObject>();
            if (f != null) return f;
            // A pet is its own kind, not a character: the dump and the picker both need to be
            // able to say a pixel belongs to a pet rather than to the avatar standing where it sleeps.
            var pet = r.GetComponentInParent<PetActor>();
            if (pet != null) return pet;
            return r.GetComponentInParent<Character3DDirect>();
        }

        private static int GetOrAssignId(UnityEngine.Object owner)
        {
            // A destroyed owner compares equal to null under Unity's rules and so falls through
            // instead of reusing its cached id.
            if (ownerIds.TryGetValue(owner, out int id) && owner != null) return id;
            if (nextId >= MaxOwners)
            {
                // Reuse the id of a destroyed owner; if none, palette exhausted: drawn as an occluder
                int freed = ReclaimId();
                if (freed < 0) return -1;
                // A reclaimed id keeps the colour and material it already had.
                ownerIds[owner] = freed;
                return freed;
            }
            // Ids start at 1, leaving 0 for occluders and -1 for clear.
            id = ++nextId;
            ownerIds[owner] = id;

            int n = id - 1;
            // Each base-16 digit of id - 1 sets one channel at the centre of its 16-wide band; for
            // example id 18 gives n = 17 and colour (24, 24, 8).
            var col = new Color32((byte)(n % 16 * 16 + 8), (byte)(n / 16 % 16 * 16 + 8), (byte)(n / 256 % 16 * 16 + 8), 255);
            idColors[id] = col;
            var mat = new Material(idShader) { hideFlags = HideFlags.HideAndDontSave };
            mat.SetColor("_IDColor", col);
            idMaterials[id] = mat;
            return id;
        }

        private static int ReclaimId()
        {
            // Returns the first owner found destroyed; the loop ends right after the removal.
            foreach (var kv in ownerIds)
            {
                if (kv.Key == null)
                {
                    ownerIds.Remove(kv.Key);
                    return kv.Value;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the drawn owner whose colour is closest by summed RGB difference, ignoring alpha,
        /// and accepts it only within the tolerance; for example a read of (24, 25, 8) lies 1 from
        /// id 18 and is accepted.
        /// </summary>
        private static bool DecodeId(Color32 hit, Dictionary<int, UnityEngine.Object> owners, out int id)
        {
            id = -1;
            int best = int.MaxValue;
            foreach (var kv in owners)
            {
                var c = idColors[kv.Key];
                int d = Mathf.Abs(c.r - hit.r) + Mathf.Abs(c.g - hit.g) + Mathf.Abs(c.b - hit.b);
                if (d < best) { best = d; id = kv.Key; }
            }
            return id >= 0 && best <= ColourTolerance;
        }

        /// <summary>
        /// Builds a text map of a screen region: C for a character, P for a pet, F for furniture, #
        /// for an opaque pixel with no owner and . for clear.
        /// </summary>
        public static string Dump(int x0, int y0, int w, int h, int step)
        {
            var cam = Camera.main;
            if (cam == null || !Application.isPlaying || cam.pixelWidth <= 0) return "";
            // A step below 1 would never advance the loops, so it is raised to 1.
            step = Mathf.Max(1, step);
            var owners = RenderIds(cam);

            x0 = Mathf.Clamp(x0, 0, rt.width - 1);
            y0 = Mathf.Clamp(y0, 0, rt.height - 1);
            w = Mathf.Min(w, rt.width - x0);
            h = Mathf.Min(h, rt.height - y0);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(x0, y0, w, h), 0, 0);
            RenderTexture.active = prev;
            var cols = tex.GetPixels32();
            UnityEngine.Object.Destroy(tex);

            var sb = new System.Text.StringBuilder();
            // Rows are walked from the top of the block down, so the text reads the same way up as
            // the screen.
            for (int y = h - 1; y >= 0; y -= step)
            {
                for (int x = 0; x < w; x += step)
                {
                    var c = cols[y * w + x];
                    if (DecodeId(c, owners, out int id))
                        sb.Append(owners[id] is Character3DDirect ? 'C' : owners[id] is PetActor ? 'P' : 'F');
                    else sb.Append(c.a > 0 ? '#' : '.');
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }

    // The outcome of the last recorded click, plus the last pick's distance and timing.
    public static class ClickOutcome
    {
        public static string Last = "";
        public static int Count;
        public static bool NoWalk;
        public static float LastPickDistancePx = -1f;
        public static float LastPickMs;

        public static void Record(string what)
        {
            Last = what ?? "";
            Count++;
        }

        /// <summary>
        /// Clears only Last and Count; NoWalk and the pick metrics keep their values.
        /// </summary>
        public static void Reset()
        {
            Last = "";
            Count = 0;
        }
    }
}
