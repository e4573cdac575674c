/*
 * Teleport-pad effects. Column spawns a short-lived light column that reuses one lazily built mesh
 * and material, and its PadColumn component animates the column and destroys it. Squash finds a
 * character's model root and hands it to a PadSquash on the character, which rescales the model
 * over time and then puts its original scale back. OutSeconds sets the length of the leaving
 * stretch and is read by PadSquash.
 */
using UnityEngine;

namespace NorsaVia.Room
{
    public static class PadFx
    {
        public const float OutSeconds = 0.22f;

        private static Mesh columnMesh;
        private static Material columnMaterial;

        public static void Column(Vector3 groundCentre, float cell)
        {
            // Mesh and material are built on first use. If the shader is missing, no column is
            // spawned and the lookup is retried on the next call.
            if (columnMesh == null) columnMesh = BuildColumn();
            if (columnMaterial == null)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) return;
                columnMaterial = new Material(shader) { name = "Teleporter light" };
            }

            var go = new GameObject("Teleporter light");
            // Lifted slightly so the column's base does not sit exactly in the floor plane.
            go.transform.position = groundCentre + Vector3.up * 0.03f;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = columnMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = columnMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // Init applies the first frame's scale and colour at once, so the column never shows
            // at raw unit size.
            go.AddComponent<PadColumn>().Init(mr, cell);
        }

        /// <summary>
        /// Arriving starts thin and tall, then springs back to the model's own scale.
        /// Leaving stretches thin and tall into the light.
        /// </summary>
        public static void Squash(GameObject character, bool leaving)
        {
            if (character == null) return;
            var body = character.GetComponentInChildren<NorsaVia.Character.Character3DDirect>();
            var model = body != null ? body.ModelRoot : null;
            if (model == null) return;
            var squash = character.GetComponent<PadSquash>();
            // An existing PadSquash is reused, so a repeated call restarts the effect rather than
            // stacking a second scaler.
            if (squash == null) squash = character.AddComponent<PadSquash>();
            squash.Begin(model, leaving);
        }

        /// <summary>A vertical cylinder of unit height and diameter from the ground centre up,
        /// with vertex colours: mostly opaque at the base, transparent at the top. One mesh
        /// serves every column, each instance's own transform stretching it.</summary>
        private static Mesh BuildColumn()
        {
            const int sides = 20;
            var verts = new System.Collections.Generic.List<Vector3>();
            var cols = new System.Collections.Generic.List<Color>();
            var tris = new System.Collections.Generic.List<int>();
            // The loop runs sides + 1 times, giving 21 vertex pairs, and the last repeats the
            // first at angle 2π, so the seam closes without wrapping indices back to zero.
            for (int i = 0; i <= sides; i++)
            {
                float a = i / (float)sides * Mathf.PI * 2f;
                // A radius of 0.5 gives the unit diameter that PadColumn then scales by cell
                // width.
                var unit = new Vector3(Mathf.Cos(a) * 0.5f, 0f, Mathf.Sin(a) * 0.5f);
                verts.Add(unit);
                cols.Add(new Color(1f, 1f, 1f, 0.9f));
                verts.Add(unit + Vector3.up);
                cols.Add(new Color(1f, 1f, 1f, 0f));
            }
            for (int i = 0; i < sides; i++)
            {
                // b is the bottom vertex of pair i and b+1 is its top. The next pair is b+2 and
                // b+3, and each side gets two triangles: 40 in all, with no end caps.
                int b = i * 2;
                tris.Add(b); tris.Add(b + 1); tris.Add(b + 2);
                tris.Add(b + 1); tris.Add(b + 3); tris.Add(b + 2);
            }
            var mesh = new Mesh { name = "TeleporterColumn" };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>Rises in, narrows and fades. Self-destructs.</summary>
    public class PadColumn : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private const float Seconds = 0.6f;
        private MeshRenderer mr;
        private float cell;
        private float born;
        private MaterialPropertyBlock block;

        public void Init(MeshRenderer renderer, float cellSize)
        {
            mr = renderer;
            cell = cellSize;
            born = Time.time;
            block = new MaterialPropertyBlock();
            Apply(0f);
        }

        private void Update()
        {
            // t runs from 0 to 1 over 0.6 s, and the object is destroyed once t reaches 1.
            float t = (Time.time - born) / Seconds;
            if (t >= 1f) { Destroy(gameObject); return; }
            Apply(t);
        }

        private void Apply(float t)
        {
            // Ease-out rise: at t = 0.5, rise is 0.75, so the height is 0.30 + 1.8 × 0.75 = 1.65
            // while the width has narrowed to 0.6 of a cell.
            float rise = 1f - (1f - t) * (1f - t);
            float width = cell * Mathf.Lerp(0.78f, 0.42f, t);
            transform.localScale = new Vector3(width, Mathf.Lerp(0.30f, 2.1f, rise), width);
            // Alpha ramps in over the first tenth and then fades out. At t = 0.05 it is 0.5 × 0.95
            // = 0.475; at t = 0.5 it is 0.5.
            float alpha = Mathf.Min(1f, t / 0.1f) * (1f - t);
            block.SetColor(ColorId, new Color(0.45f, 1f, 1f, alpha));
            // A property block sets this instance's colour without changing the shared material.
            mr.SetPropertyBlock(block);
        }
    }

    public class PadSquash : MonoBehaviour
    {
        private Transform model;
        private Vector3 baseScale;
        private bool leaving;
        private bool active;
        private float born;
        private const float InSeconds = 0.34f;

        public void Begin(Transform target, bool isLeaving)
        {
            if (model != target)
            {
                Restore();
                model = target;
                active = false;
            }
            // The base is captured once while active, so a second Begin mid-effect
            // does not take the already squashed scale as the model's own.
            if (!active) baseScale = model.localScale;
            active = true;
            leaving = isLeaving;
            born = Time.time;
            enabled = true;
        }

        private void Restore()
        {
            // Writes the scale back only while an effect is running, so a model is never reset to
            // a base that was not captured.
            if (model != null && active) model.localScale = baseScale;
            active = false;
        }

        /// <summary>
        /// Disabling or destroying the component mid-effect still returns the model to its own
        /// scale.
        /// </summary>
        private void OnDisable() => Restore();

        private void Update()
        {
            // If the model has been destroyed, the effect stops without trying to restore it.
            if (model == null) { active = false; enabled = false; return; }
            float horizon = leaving ? PadFx.OutSeconds : InSeconds;
            float t = Mathf.Clamp01((Time.time - born) / horizon);
            float sx, sy;
            if (leaving)
            {
                // Leaving eases in quadratically: at t = 0.5, k = 0.25, giving width 0.78 and
                // height 1.175 of the base.
                float k = t * t;
                sx = Mathf.Lerp(1f, 0.12f, k);
                sy = Mathf.Lerp(1f, 1.7f, k);
            }
            else
            {
                // Arriving is a damped cosine that starts at 0 (width 0.12, height 1.7) and
                // overshoots before settling. At t = 0.2, wob ≈ 1.145, giving width ≈ 1.13 and
                // height ≈ 0.90. By t = 1 it is within a fraction of a percent of 1.
                float wob = 1f - Mathf.Exp(-7f * t) * Mathf.Cos(11f * t);
                sx = 0.12f + 0.88f * wob;
                sy = 1.7f + (1f - 1.7f) * wob;
            }
            // X and z share one factor, so the model stays round in plan.
            model.localScale = new Vector3(baseScale.x * sx, baseScale.y * sy, baseScale.z * sx);
            // Arriving finishes as soon as t reaches 1. Leaving holds the stretched pose for one
            // more second before Restore sets the exact base scale back.
            if (t >= 1f && (!leaving || Time.time - born > horizon + 1f))
            {
                Restore();
                enabled = false;
            }
        }
    }
}
