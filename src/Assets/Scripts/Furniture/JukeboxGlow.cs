using NorsaVia.Audio;
using UnityEngine;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// A soft pulsing light over a record player or the radio while the room's music plays:
    /// records for a record player, a station for the radio.
    /// </summary>
    public class JukeboxGlow : MonoBehaviour
    {
        private const float Intensity = 1.2f;
        private const float PulseSpeed = 3f;

        private Light glow;
        private bool isRadio;

        private void Start()
        {
            FurnitureObject piece = GetComponent<FurnitureObject>();
            isRadio = piece != null && piece.Data != null && piece.Data.id == "cafe_radio";
            GameObject go = new GameObject("JukeboxGlow");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.72f, 0.4f);
            glow.range = 1.5f;
            glow.enabled = false;
        }

        private void Update()
        {
            if (glow == null) return;
            bool on = PlaysNow(isRadio);
            glow.enabled = on;
            if (on) glow.intensity = Intensity * (0.75f + 0.25f * Mathf.Sin(Time.time * PulseSpeed));
        }

        /// <summary>True while the room plays what this kind of piece plays.</summary>
        public static bool PlaysNow(bool radio)
        {
            JukeboxManager jm = JukeboxManager.Instance;
            if (jm == null || !jm.IsPlaying) return false;
            return RadioCatalog.IsRadio(jm.CurrentRecordId) == radio;
        }
    }
}
