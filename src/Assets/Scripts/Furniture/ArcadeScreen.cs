/*
 * Finds the cabinet's screen materials, asks SupabaseClient for the current room's project,
 * downloads that project's image and paints it onto those materials. Start runs FindScreenMaterial
 * before Refresh. Refresh's callback either retries after a delay when no project comes back or
 * starts LoadImage, which hands the texture to ApplyTexture. FindScreenMaterial fills
 * screenMaterials and screenRenderers, and ApplyTexture reads them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using NorsaVia.Network;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Puts the room's generated game image onto the cabinet's screen mesh,
    /// found by material name.
    /// </summary>
    public class ArcadeScreen : MonoBehaviour
    {
        private readonly List<Renderer> screenRenderers = new List<Renderer>();
        private Material[] screenMaterials;
        private int refreshAttempts;

        private void Start()
        {
            FindScreenMaterial();
            Refresh();
        }

        private void FindScreenMaterial()
        {
            var mats = new List<Material>();
            screenRenderers.Clear();
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                bool usesScreen = false;
                // Renderer.materials hands back per-renderer instances, whose names get an "
                // (Instance)" suffix, so the match is a prefix test rather than equality.
                foreach (Material m in r.materials)
                {
                    if (m != null && m.name.StartsWith("Arcade_Screen"))
                    {
                        mats.Add(m);
                        usesScreen = true;
                    }
                }
                if (usesScreen) screenRenderers.Add(r);
            }
            // With no match the field keeps its old value, and ApplyTexture reads null as a cue to
            // search again.
            if (mats.Count > 0) screenMaterials = mats.ToArray();
        }

        public void Refresh()
        {
            var gm = UnityEngine.Object.FindFirstObjectByType<NorsaVia.GameManager>();
            var sc = SupabaseClient.Instance;
            // Without a manager, a client or room data the call returns before the attempt counter
            // moves, so no retry is scheduled.
            if (gm == null || sc == null || gm.CurrentRoomData == null) return;

            string roomId = gm.CurrentRoomData.id;
            // The counter is never reset, so over this component's life only the first Refresh,
            // with a count of 1, can schedule a retry; the second call reaches 2 and stops.
            refreshAttempts++;
            sc.GetProject(roomId, project =>
            {
                // Unity's overloaded == makes a destroyed component compare equal to null, which
                // guards the coroutine calls below.
                if (this == null) return; // room may have been torn down
                if (project == null)
                {
                    // a row that is still being generated has no image yet - give
                    // the cabinet one more look
                    if (refreshAttempts < 2) StartCoroutine(RetryRefresh(2.5f));
                    return;
                }
                if (string.IsNullOrWhiteSpace(project.image_url)) return;
                StartCoroutine(LoadImage(project.image_url));
            });
        }

        private IEnumerator RetryRefresh(float delay)
        {
            yield return new WaitForSeconds(delay);
            if (this != null) Refresh();
        }

        private IEnumerator LoadImage(string url)
        {
            using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(url))
            {
                req.timeout = 45;
                yield return req.SendWebRequest();
                // A failed download leaves the screen as it was and is not retried.
                if (req.result != UnityWebRequest.Result.Success) yield break;
                var tex = DownloadHandlerTexture.GetContent(req);
                ApplyTexture(tex);
            }
        }

        private void ApplyTexture(Texture2D tex)
        {
            if (screenMaterials == null) FindScreenMaterial();
            if (screenMaterials == null || screenMaterials.Length == 0 || tex == null)
            {
                // The warning appears only when no screen material exists; a null texture returns
                // silently.
                if (screenMaterials == null)
                    Debug.LogWarning("[ArcadeScreen] no Arcade_Screen material found on cabinet");
                return;
            }
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            foreach (var m in screenMaterials)
            {
                if (m == null) continue; // a destroyed cabinet mid-load
                // If the URP Unlit shader cannot be found, each material keeps its current shader
                // and only its textures change.
                if (unlit != null) m.shader = unlit;
                if (m.HasProperty("_BaseMap"))
                {
                    // The screen shows the image flat - full brightness, never
                    // tinted by the cabinet's lights.
                    m.SetTexture("_BaseMap", tex);
                    m.EnableKeyword("_EMISSION");
                    m.SetTexture("_EmissionMap", tex);
                    m.SetColor("_EmissionColor", new Color(0.9f, 0.9f, 0.95f) * 1f);
                }
            }
            // also give each screen renderer a property block with the image on a
            // white base colour
            var unlitBlock = new MaterialPropertyBlock();
            unlitBlock.SetColor("_BaseColor", Color.white);
            unlitBlock.SetTexture("_BaseMap", tex);
            foreach (var r in screenRenderers)
            {
                if (r == null) continue; // destroyed mid-load
                // The sharedMaterials index matches the material slot, so SetPropertyBlock targets
                // only the screen slots, forcing a white base colour over the image.
                var shared = r.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    var sm = shared[i];
                    if (sm != null && sm.name.StartsWith("Arcade_Screen") && sm.HasProperty("_BaseMap"))
                        r.SetPropertyBlock(unlitBlock, i);
                }
            }
        }

        /// <summary>
        /// This searches again before applying, so the screen list is rebuilt even when Start
        /// already filled it.
        /// </summary>
        public void ApplyTestTexture(Texture2D tex) { FindScreenMaterial(); ApplyTexture(tex); }
    }
}
