using NorsaVia.Furniture;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// The light of one lamp (a furniture piece with a <see cref="LightSource"/>):
    /// a glow facing the camera around the bulb and a pool on the floor under it,
    /// both as strong as <see cref="RoomLighting"/> says, and, while it is one of the
    /// lamps nearest the player, one of RoomLighting's real point lights.
    /// </summary>
    public class LampLight : MonoBehaviour
    {
        /// <summary>Seconds a real light takes to fade in or out.</summary>
        private const float FadeSeconds = 1f;

        private LightSource source;
        private Transform glow;
        private Transform pool;
        private Material glowMaterial;
        private Material poolMaterial;
        private float seed;

        /// <summary>How far the real light has faded in, 0 to 1.</summary>
        public float RealWeight { get; set; }

        /// <summary>Set by RoomLighting while this lamp is near enough for a real light.</summary>
        public bool WantsRealLight { get; set; }

        /// <summary>RoomLighting's nearest-first sort key.</summary>
        public float SortKey { get; set; }

        /// <summary>Where the bulb is: bulbHeight above the lamp's base.</summary>
        public Vector3 BulbPosition => transform.position + Vector3.up * (source != null ? source.bulbHeight : 0f);

        void Start()
        {
            var furniture = GetComponent<FurnitureObject>();
            source = furniture != null && furniture.Data != null ? furniture.Data.lightSource : null;
            if (source == null) source = new LightSource();
            seed = Random.Range(0f, 100f);

            glowMaterial = RoomLighting.NewGlowMaterial(RoomLighting.GlowTexture);
            poolMaterial = RoomLighting.NewGlowMaterial(RoomLighting.PoolTexture);
            if (glowMaterial != null) glow = Quad("Lamp glow", glowMaterial);
            if (poolMaterial != null) pool = Quad("Lamp pool", poolMaterial);

            RoomLighting.Ensure().Register(this);
        }

        void OnDestroy()
        {
            if (RoomLighting.Instance != null) RoomLighting.Instance.Unregister(this);
            if (glowMaterial != null) Destroy(glowMaterial);
            if (poolMaterial != null) Destroy(poolMaterial);
        }

        private Transform Quad(string name, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = RoomLighting.QuadMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>The light's strength now: 1, unsteadied by the source's flicker.</summary>
        private float Flicker(float t)
        {
            return 1f + source.flicker * (Mathf.Sin(t * 13f + seed) * 0.6f + Mathf.Sin(t * 7.3f + seed * 2f) * 0.4f);
        }

        private float Tile()
        {
            RoomManager rooms = RoomLighting.Instance != null ? RoomLighting.Instance.Rooms : null;
            return rooms != null ? rooms.CellSize : 1f;
        }

        /// <summary>
        /// Places and tints the glow and the pool for this frame: the glow turned
        /// to the camera (<paramref name="bill"/>) and nudged toward it, the pool
        /// flat on the floor under the bulb.
        /// </summary>
        public void Tick(float strength, float t, Quaternion bill, Vector3 fromCamera)
        {
            if (source == null) return;
            float k = strength * Flicker(t);
            float tile = Tile();
            if (glow != null)
            {
                glow.gameObject.SetActive(k > 0f && source.glowTiles > 0f);
                glow.position = BulbPosition + fromCamera * 0.05f;
                glow.rotation = bill;
                float size = source.glowTiles * tile * 2f;
                glow.localScale = new Vector3(size, size, 1f);
                glowMaterial.color = source.color * (source.glowStrength * k);
            }
            if (pool != null)
            {
                pool.gameObject.SetActive(k > 0f && source.poolTiles > 0f);
                pool.position = transform.position + Vector3.up * 0.01f;
                pool.rotation = Quaternion.Euler(90f, 0f, 0f);
                float size = source.poolTiles * tile * 2f;
                pool.localScale = new Vector3(size, size, 1f);
                poolMaterial.color = source.color * (source.poolStrength * k);
            }
        }

        /// <summary>
        /// Drives the real light lent to this lamp: fades it toward on while the lamp
        /// wants one and off when not, and sets its colour, reach and strength.
        /// </summary>
        public void UpdateRealLight(Light light, float strength, float t, float dt)
        {
            if (source == null) return;
            RealWeight = Mathf.MoveTowards(RealWeight, WantsRealLight ? 1f : 0f, dt / FadeSeconds);
            light.transform.position = BulbPosition;
            light.color = source.color;
            light.range = source.rangeTiles * Tile();
            light.intensity = source.intensity * strength * RealWeight * RoomLighting.RealLightScale * Flicker(t);
        }
    }
}
