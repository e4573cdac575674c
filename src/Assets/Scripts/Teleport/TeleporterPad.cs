using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace NorsaVia.Furniture
{
    // Interactive Teleporter Pad (Cafe - Prop). Catalog item "cafe_teleporter".
    public class TeleporterPad : MonoBehaviour
    {
        public const string ItemId = "cafe_teleporter";

        public static readonly List<TeleporterPad> All = new List<TeleporterPad>();

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly Color OffColor = new Color(0.3f, 0.27f, 0.24f);
        private static readonly Color OnColorA = new Color(0.55f, 1.55f, 1.65f);
        private static readonly Color OnColorB = new Color(0.3f, 0.95f, 1.15f);
        private static readonly Color BeamColor = new Color(0.45f, 0.95f, 1f);

        public FurnitureObject Furniture { get; private set; }
        public string TargetRoomId { get; private set; }
        public string TargetName { get; private set; }
        public string TargetOwner { get; private set; }
        public bool Linked => !string.IsNullOrEmpty(TargetRoomId);

        private Renderer[] glow;
        private MaterialPropertyBlock block;
        private SpriteRenderer beam;
        private TextMeshPro label;
        private float flash;

        private static Sprite beamSprite;

        void Awake()
        {
            Furniture = GetComponent<FurnitureObject>();
            TeleporterManager.Ensure();
        }

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        void Start()
        {
            var found = new List<Renderer>();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                if (r != null && r.name.StartsWith("tp_glow")) found.Add(r);
            glow = found.ToArray();
            block = new MaterialPropertyBlock();

            // Pale beam of light that fades with height. Rotates on its own
            // to always face the camera (see Update).
            var b = new GameObject("tp_beam");
            b.transform.SetParent(transform, false);
            b.transform.localPosition = new Vector3(0f, 0.06f, 0f);
            beam = b.AddComponent<SpriteRenderer>();
            beam.sprite = BeamSprite();
            beam.color = Color.clear;

            // Destination name that floats above the pad, billboarded too.
            var l = new GameObject("tp_label");
            l.transform.SetParent(transform, false);
            l.transform.localPosition = new Vector3(0f, 1.62f, 0f);
            label = l.AddComponent<TextMeshPro>();
            label.fontSize = 1.3f;
            label.fontStyle = FontStyles.Bold;
            label.alignment = TextAlignmentOptions.Center;
            label.color = new Color(0.72f, 0.96f, 1f, 0.9f);
            label.sortingOrder = 290;
            label.richText = false;
            label.rectTransform.sizeDelta = new Vector2(5f, 0.6f);
            label.text = "";
            ApplyLabel();

            // Ask the manager for a room list as soon as one exists.
            TeleporterManager.RequestRefresh();
        }

        public void SetLink(string roomId, string roomName, string owner)
        {
            TargetRoomId = roomId;
            TargetName = roomName;
            TargetOwner = owner;
            ApplyLabel();
        }

        void ApplyLabel()
        {
            if (label == null) return;
            label.text = Linked && Furniture != null && !string.IsNullOrEmpty(Furniture.DbId)
                         ? "To: " + TargetName : "";
        }

        public void Flash()
        {
            flash = 1f;
        }

        void Update()
        {
            // Billboard both the beam and the label toward the camera once per
            // frame so neither can tilt at odd angles.
            var cam = Camera.main;
            if (cam != null)
            {
                if (label != null) label.transform.rotation = cam.transform.rotation;
                if (beam != null) beam.transform.rotation = cam.transform.rotation;
            }

            float slow = (Mathf.Sin(Time.time * 2.6f) + 1f) * 0.5f;
            if (flash > 0f) flash = Mathf.Max(0f, flash - Time.deltaTime * 1.4f);

            // Color goes through MaterialPropertyBlock (not material.SetColor),
            // so nothing duplicates the shared material per pad.
            var color = Linked ? Color.Lerp(OnColorB, OnColorA, Mathf.Max(slow, flash))
                               : OffColor;
            if (glow != null && block != null)
            {
                block.SetColor(BaseColor, color);
                foreach (var r in glow)
                    if (r != null) r.SetPropertyBlock(block);
            }
            if (beam != null)
            {
                float a = Linked ? 0.10f + 0.10f * slow : 0f;
                a = Mathf.Max(a, flash * 0.85f);
                var c = BeamColor;
                c.a = a;
                beam.color = c;
                // Brief expand-then-settle pulse on arrival instead of an instant cut.
                float f = 1f + flash * 0.25f;
                beam.transform.localScale = new Vector3(f, 1f + flash * 0.5f, 1f);
            }
        }

        // Soft pillar of light built once in code: wide at the ground, tapering
        // upward, with soft edges.
        static Sprite BeamSprite()
        {
            if (beamSprite != null) return beamSprite;
            var tex = new Texture2D(32, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            var pix = new Color32[32 * 64];
            for (int y = 0; y < 64; y++)
            {
                float taper = 1f - y / 63f;  // thicker at the bottom
                for (int x = 0; x < 32; x++)
                {
                    float nx = Mathf.Abs((x + 0.5f) / 32f * 2f - 1f);
                    float cross = Mathf.Pow(1f - nx, 1.6f);     // soft cross-section
                    float a = cross * Mathf.Pow(taper, 1.3f);    // fade with height
                    pix[y * 32 + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels32(pix);
            tex.Apply(false, true);
            beamSprite = Sprite.Create(tex, new Rect(0, 0, 32, 64), new Vector2(0.5f, 0f), 53.333333f);
            return beamSprite;
        }
    }
}
