/*
 * Builds and drives a TextMeshPro label parented to a crew member or animal. Attach creates the
 * object, styles the text and its pill, and stores either the character rig or, when none is
 * given, a child named "PetDog" to track. Each LateUpdate turns the label to the main camera's
 * rotation and sets its local height: from the rig if present, otherwise from the top of the pet's
 * enabled renderers, eased toward that target.
 */
using TMPro;
using UnityEngine;
using NorsaVia.Character;
using NorsaVia.Pets;

namespace NorsaVia.Room
{
    /// <summary>
    /// A small hover name over a cafe crew member or friendly animal. It sits on a pill
    /// and always faces the camera. Over a character it follows the rig's name-tag height.
    /// Over an animal it floats just above the model's bounds.
    /// </summary>
    public class CafeTag : MonoBehaviour
    {
        float height = 1.2f;

        Character3DDirect ch;

        Transform petModel;
        /// <summary>
        /// A negative value means no height has been applied yet, so the first frame snaps to the
        /// target instead of easing.
        /// </summary>
        float petHeight = -1f;
        Renderer[] petRenderers;
        const float AnimalGap = 0.25f;

        public static CafeTag Attach(Transform parent, string text, Character3DDirect character, float fixedHeight)
        {
            var go = new GameObject("CafeTag");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, fixedHeight, 0f);
            var tmp = go.AddComponent<TextMeshPro>();
            tmp.richText = false;
            tmp.text = text;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.sortingOrder = 300;
            tmp.rectTransform.sizeDelta = new Vector2(4, 1);


            // Pill behind every nameplate.
            NorsaVia.Player.PlayerNameTag.AttachPill(tmp, false);
            tmp.color = new Color(0.86f, 0.8f, 0.7f, 0.92f);
            tmp.fontStyle = FontStyles.Normal;

            var pill = tmp.GetComponent<NorsaVia.Player.NameTagLayout>();
            if (pill != null && pill.pill != null)
                pill.pill.color = new Color(0.27f, 0.17f, 0.10f, 0.62f);

            var t = go.AddComponent<CafeTag>();
            t.ch = character;
            t.height = fixedHeight;
            if (character == null)
            {
                // If no child is named exactly "PetDog", petModel stays null and the label keeps
                // the fixed height.
                t.petModel = parent.Find("PetDog");
            }
            return t;
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            transform.rotation = cam.transform.rotation;

            if (ch != null)
            {
                transform.localPosition = new Vector3(0f, ch.NameTagHeight, 0f);
                return;
            }

            float wantY = height;

            if (petModel != null)
            {
                // The renderer list is cached and refetched only when it is empty or its first
                // entry has been destroyed.
                if (petRenderers == null || petRenderers.Length == 0 || petRenderers[0] == null)
                {

                    petRenderers = petModel.GetComponentsInChildren<Renderer>();
                }

                bool found = false;
                float topY = 0f;
                foreach (var rn in petRenderers)
                {
                    if (rn == null || !rn.enabled) continue;
                    float vertexY = rn.bounds.max.y;


                    if (!found || vertexY > topY) { topY = vertexY; found = true; }
                }
                if (found)
                {
                    // Bounds are in world space, so subtracting the parent's world y gives the
                    // offset. For example, a top of 1.1 over a parent at 0.5 gives 0.6 + 0.25 =
                    // 0.85, never below 0.3.
                    wantY = Mathf.Max(0.3f, topY - transform.parent.position.y + AnimalGap);
                }
            }

            // The blend factor depends on elapsed time rather than frames: at 60 fps it is 1 −
            // e^(−0.2) ≈ 0.18 per frame. Unscaled time keeps it moving while timeScale is zero.
            petHeight = petHeight < 0f ? wantY : Mathf.Lerp(petHeight, wantY, 1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
            transform.localPosition = new Vector3(0f, petHeight, 0f);
        }
    }
}
