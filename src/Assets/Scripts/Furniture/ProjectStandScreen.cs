using System.Collections;
using NorsaVia.Network;
using NorsaVia.UI;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using System;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// The project showcase stand of a room. An empty stand shows a "+ Add your project"
    /// hint to the room owner. A room with a project shows the project image and title,
    /// both fetched for the current room. Rooms without their own project get a
    /// "Feedback wanted" sign with the bean reward above the stand.
    /// </summary>

    public class ProjectStandScreen : MonoBehaviour
    {
        private Material screenMaterial;
        private Material[] screenMaterials;
        private readonly System.Collections.Generic.List<Renderer> screenRenderers =
            new System.Collections.Generic.List<Renderer>();
        private TextMeshPro titleText;
        private TextMeshPro hintText;
        private int refreshAttempts;

        // "Feedback wanted" banner above the stand, with the bean reward.
        // Shown only in rooms without their own project; driven by CafeBoard.
        private TextMeshPro signText;
        private SpriteRenderer signGlow;
        private static Sprite glowSprite;
        // Stand-local (un-scaled) half width of the sign.
        const float SignHalfWidth = 1.1f;
        private SpriteRenderer signPlate;
        private static Sprite plateSprite;

        void Start()
        {
            FindScreenMaterial();
            BuildTitleBillboard();
            BuildHintBillboard();
            BuildFeedbackSign();
            CafeBoard.StatusChanged += UpdateSign;
            Refresh();
            // First sight of a room this session needs its own board status.
            CafeBoard.RefreshStatus(null);
            UpdateSign();
        }

        void OnDestroy()
        {
            CafeBoard.StatusChanged -= UpdateSign;
            SignScreen.FeedbackActive = false;
        }

        void BuildFeedbackSign()
        {
            var go = new GameObject("FeedbackSign", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            // Tall enough for two lines: the reward is the whole incentive here.
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(2.2f, 0.8f);
            go.transform.localPosition = new Vector3(0f, 2.25f, 0f);

            // Dark ground behind the words with an amber ring.
            var pl = new GameObject("Plate", typeof(SpriteRenderer));
            pl.transform.SetParent(go.transform, false);
            pl.transform.localPosition = new Vector3(0f, 0f, 0.02f);
            pl.transform.localScale = Vector3.one;
            signPlate = pl.GetComponent<SpriteRenderer>();
            signPlate.sprite = PlateSprite();
            signPlate.sortingOrder = 11;

            var glowGo = new GameObject("Glow", typeof(SpriteRenderer));
            glowGo.transform.SetParent(go.transform, false);
            glowGo.transform.localPosition = new Vector3(0f, 0f, 0.04f);
            glowGo.transform.localScale = new Vector3(2.7f, 1.2f, 1f);
            signGlow = glowGo.GetComponent<SpriteRenderer>();
            signGlow.sprite = GlowSprite();
            signGlow.sortingOrder = 10;

            signText = go.AddComponent<TextMeshPro>();
            // Two lines ("Feedback wanted" / reward) fit this box at 1.45.
            signText.fontSize = 1.45f;
            signText.color = GlassKit.AmberHover;
            signText.alignment = TextAlignmentOptions.Center;
            signText.fontStyle = FontStyles.Bold;
            signText.textWrappingMode = TextWrappingModes.NoWrap;
            signText.overflowMode = TextOverflowModes.Overflow;
            signText.sortingOrder = 12;
            go.SetActive(false);   // shown by UpdateSign only in rooms without their own project
        }

        // Theme-matched backing: dark charcoal with an amber ring.
        static Sprite PlateSprite()
        {
            if (plateSprite != null) return plateSprite;
            // Wide rounded rectangle, not a circle, so the two-line text sits inside
            // the plate's solid part. 2.2 units at 80px/unit.
            const int w = 176, h = 64;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color plate = new Color(0.08f, 0.09f, 0.16f, 0.92f);
            Color amber = GlassKit.Amber;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float dx = Mathf.Max(Mathf.Abs(x + 0.5f - w / 2f) - 70f, 0f);   // half-width of the flat middle
                float dy = Mathf.Max(Mathf.Abs(y + 0.5f - h / 2f) - 14f, 0f);
                float d = Mathf.Sqrt(dx * dx + dy * dy) - 18f;  // x-radius 88, y-radius 32
                float fill = Mathf.Clamp01(0.5f - d);
                float ring = Mathf.Clamp01(1f - Mathf.Abs(d + 2.5f) / 2.5f);
                Color c = Color.Lerp(plate, amber, ring * 0.9f);
                c.a = Mathf.Max(fill * plate.a, ring * fill);
                tex.SetPixel(x, y, c);
            }
            tex.Apply();
            plateSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), w / 2.2f);
            return plateSprite;
        }

        static Sprite GlowSprite()
        {
            if (glowSprite != null) return glowSprite;
            const int size = 64; const int c = size / 2;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color amber = GlassKit.Amber;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(c, c)) / c;   // 0 centre .. 1 edge
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a;
                    tex.SetPixel(x, y, new Color(amber.r, amber.g, amber.b, a * 0.35f));
                }
            tex.Apply();
            glowSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            return glowSprite;
        }

        // Keeps the sign inside the room. Projects the floor extent onto the camera's
        // sideways axis (x,z only so elevation can't skew it) and clamps the sign's
        // centre into it, then scales the sign to a fixed fraction of the screen.
        void KeepSignInsideRoom()
        {
            Camera cam = Camera.main;
            var rm = UnityEngine.Object.FindFirstObjectByType<NorsaVia.Room.RoomManager>();
            if (cam == null || rm == null) return;

            Vector3 axis = cam.transform.right;
            axis.y = 0f;
            if (axis.sqrMagnitude < 0.0001f) return; // looking straight down
            axis.Normalize();

            const float halfW = SignHalfWidth;
            Vector2 lo = new Vector2(0f, 0f);
            Vector2 hi = rm.FloorMax;
            float pad = rm.CellSize * 0.5f;
            float min = float.MaxValue, max = float.MinValue;
            foreach (float x in new[] { lo.x - pad, hi.x + pad })
                foreach (float z in new[] { lo.y - pad, hi.y + pad })
                {
                    float p = x * axis.x + z * axis.z;
                    min = Mathf.Min(min, p);
                    max = Mathf.Max(max, p);
                }

            Transform t = signText.transform;
            // Base offset restored first — the clamp moves the transform, so without
            // this the sign would walk a little further every frame.
            t.localPosition = new Vector3(0f,
                2.25f + (NorsaVia.UI.PhoneLayout.Compact ? SignHalfWidth : 0f), 0f);
            // Signed centre, clamped so both edges stay inside [min,max]; a room
            // narrower than the sign centres it.
            float c = t.position.x * axis.x + t.position.z * axis.z;
            float sMin = min + halfW + 0.05f, sMax = max - halfW - 0.05f;
            if (sMin > sMax) sMin = sMax = (min + max) * 0.5f;   // narrower than the sign itself
            float clamped = Mathf.Clamp(c, sMin, sMax);
            t.position += axis * (clamped - c);
            // Pull it 3 units toward the camera.
            t.position -= cam.transform.forward * 3.0f;

            // Scale the sign (text + plate + glow) to a fixed fraction of the screen width.
            float k = SignScreen.Scale(cam, SignHalfWidth * 2f, 0.38f);
            t.localScale = new Vector3(k, k, 1f);

            // Orthographic: keep the scaled sign on screen.
            if (cam.orthographic)
            {
                float halfH = Screen.height / (2f * cam.orthographicSize); // px per unit
                t.position = SignScreen.Clamp(cam, t.position, 1.21f * halfH * k);
            }
            SignScreen.FeedbackScale = k;
            SignScreen.FeedbackPos = t.position;
            SignScreen.FeedbackActive = true;
        }

        void UpdateSign()
        {
            if (signText == null) return;
            var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            int reward = CafeBoard.FeedbackReward(gm != null && gm.CurrentRoomData != null ? gm.CurrentRoomData.id : null);
            bool show = reward > 0;   // 0 = this room already has a project (or no reward set)
            signText.gameObject.SetActive(show);
            if (!show) SignScreen.FeedbackActive = false;
            if (show) signText.text = "Feedback wanted\n" + reward + " beans";
        }

        void Update()
        {
            // Face the stand texts toward the active camera every frame.
            if (Camera.main == null) return;
            if (titleText != null && titleText.gameObject.activeSelf)
                titleText.transform.rotation = Camera.main.transform.rotation;
            if (signText != null && signText.gameObject.activeSelf)
            {
                signText.transform.rotation = Camera.main.transform.rotation;
                KeepSignInsideRoom();
                // Pulse the glow and the sign together.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2f);
                signGlow.color = new Color(1f, 1f, 1f, 0.45f + 0.40f * pulse);
                signText.alpha = 0.85f + 0.15f * pulse;
            }
            if (hintText != null && hintText.gameObject.activeSelf)
            {
                hintText.transform.rotation = Camera.main.transform.rotation;
                hintText.alpha = 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 2.4f);
            }
        }

        // "+ Add your project" label, shown only to the owner while the stand is empty.
        void BuildHintBillboard()
        {
            GameObject go = new GameObject("AddProjectHint", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rect = go.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(3.4f, 0.5f);
            go.transform.localPosition = new Vector3(0f, 1.12f, 0f);

            hintText = go.AddComponent<TextMeshPro>();
            hintText.text = "+ Add your project";
            hintText.fontSize = 0.9f;
            hintText.color = GlassKit.Amber;
            hintText.alignment = TextAlignmentOptions.Center;
            hintText.fontStyle = FontStyles.Bold;
            hintText.sortingOrder = 10;

            // Collider so the label can be hit like a button.
            var col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(3.4f, 0.5f, 0.3f);

            go.SetActive(false); // shown by Refresh() only while the stand is empty
        }

        // Project name floating above the screen. Hidden until Refresh knows the project.
        void BuildTitleBillboard()
        {
            GameObject go = new GameObject("ProjectTitle", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rect = go.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(3f, 0.6f);
            go.transform.localPosition = new Vector3(0f, 1.55f, 0f);

            titleText = go.AddComponent<TextMeshPro>();
            titleText.text = "";
            titleText.fontSize = SignHalfWidth;
            titleText.color = GlassKit.Text;
            titleText.alignment = TextAlignmentOptions.Center;
            titleText.fontStyle = FontStyles.Bold;
            titleText.sortingOrder = 10;
            // Off until Refresh knows the room has a project.
            go.SetActive(false);
        }

        // Find a renderer whose material is one of the Showcase_ screen materials;
        // that's the emissive surface we swap the URL image onto.
        void FindScreenMaterial()
        {
            var mats = new System.Collections.Generic.List<Material>();
            screenRenderers.Clear();
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                bool isScreen = false;
                foreach (var m in r.materials)
                {
                    if (m != null && m.name.StartsWith("Showcase_Screen"))
                    {
                        mats.Add(m);
                        isScreen = true;
                    }
                }
                if (isScreen) screenRenderers.Add(r);
            }
            if (mats.Count > 0)
            {
                screenMaterials = mats.ToArray();
                screenMaterial = screenMaterials[0];
            }
        }

        public void Refresh()
        {
            var gm  = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            var sup = SupabaseClient.Instance;
            if (gm == null || sup == null || gm.CurrentRoomData == null) return;
            string roomId = gm.CurrentRoomData.id;
            refreshAttempts++;

            sup.GetProject(roomId, project =>
            {
                // One quiet re-fetch before concluding the stand is empty.
                if (project == null)
                {
                    if (refreshAttempts < 2) { StartCoroutine(RetryRefresh(2.5f)); return; }
                    ShowEmptyState(gm);
                    return;
                }
                SetTitle(project.title);  // before the image, so a slow download can't hide it
                if (string.IsNullOrWhiteSpace(project.image_url)) return; // no showcase image this room
                StartCoroutine(LoadImage(project.image_url));
            }, null);
        }

        IEnumerator RetryRefresh(float delay)
        {
            yield return new WaitForSeconds(delay);
            Refresh();
        }

        // The title floats over the screen — shown only once a project name is known.
        void SetTitle(string title)
        {
            if (titleText == null) return;
            bool has = !string.IsNullOrWhiteSpace(title);
            titleText.text = has ? title : "";
            titleText.gameObject.SetActive(has);
            if (has && hintText != null) hintText.gameObject.SetActive(false);
        }

        private void ShowEmptyState(GameManager gm)
        {
            
            if (hintText != null && gm != null && gm.IsCurrentRoomOwner()) hintText.gameObject.SetActive(true);
            if (gm == null || !gm.IsCurrentRoomOwner()) return;
            if (PlayerPrefs.GetInt("midnight_coach_stand", 0) == 1) return; // already coached

            PlayerPrefs.SetInt("midnight_coach_stand", 1);
            UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                "plus-circle", "Your project stand", "Click the + to add your project.", GlassKit.Amber);
        }

        System.Collections.IEnumerator LoadImage(string url)
        {
            using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(url))
            {
                req.timeout = 45;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                    yield break;
                var tex = DownloadHandlerTexture.GetContent(req);
                ApplyTexture(tex);
            }
        }

        private void ApplyTexture(Texture2D tex)
        {
            if (screenMaterial == null) FindScreenMaterial();
            if (screenMaterial == null || tex == null)
            {
                if (screenMaterial == null) Debug.LogWarning("[ProjectStandScreen] no Showcase_Screen material found on stand");
                return;
            }
            // Set the image on every screen material, and also per renderer through a
            // property block.
            Shader urp = Shader.Find("Universal Render Pipeline/Unlit");
            foreach (var m in screenMaterials)
            {
                if (m == null) continue;
                if (urp != null) m.shader = urp;
   
            	m.SetTexture("_BaseMap", tex);
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", tex);
                m.SetColor("_EmissionColor", new Color(0.90f, 0.90f, 0.95f) * 1.0f);
            }
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", Color.white);
            block.SetTexture("_BaseMap", tex);
            foreach (var r in screenRenderers)
                if (r != null) r.SetPropertyBlock(block);
        }

        // Local test hook: paint this stand with a placeholder so the screen is visible in
        // dev/editor without publishing a project. Not used by the shipping screen flow.
        public void ApplyTestTexture(Texture2D tex)
        {
            FindScreenMaterial(); // make sure we have the screen material
            ApplyTexture(tex);
        }

    }
}
