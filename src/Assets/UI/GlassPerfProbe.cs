using System.Collections;
using UnityEngine;
namespace NorsaVia.UI
{
    // 성능 측정용 1회성 프로브. URL에 glassperf=1이 있을 때만 붙는다.
    // 20초 안정화 후 300프레임의 평균 프레임 시간을 로그로 남긴다.
    public class GlassPerfProbe : MonoBehaviour
    {
        const float SettleSeconds = 20f; const int Frames = 300;
        float settleUntil; int framesLeft; double timeAccum; bool started;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string u = Application.absoluteURL ?? "";
            if (u.Contains("noblur=1")) Rendering.MidnightGlassBlurFeature.BlurEnabled = false;  // 블러 없는 베이스라인 측정용.
            if (!u.Contains("glassperf=1")) return;
            var go = new GameObject("GlassPerfProbe");
            DontDestroyOnLoad(go);
            go.AddComponent<GlassPerfProbe>();
        }
        IEnumerator Start()
        {
            yield return new WaitForSecondsRealtime(SettleSeconds);
            started = true; settleUntil = Time.realtimeSinceStartup; framesLeft = Frames;
        }
        void Update()
        {
            if (!started || framesLeft <= 0) return;
            timeAccum += Time.unscaledDeltaTime;
            if (--framesLeft == 0)
            {
                float avgMs = (float)(timeAccum / Frames) * 1000f;
                // 블러 on/off를 같이 남겨 두 측정을 구분한다.
                string flags = Rendering.MidnightGlassBlurFeature.BlurEnabled ? "on" : "off";
                Debug.Log($"[MCPerf] blur={flags} avgFrameMs={avgMs:F2}");
            }
        }
    }
}
