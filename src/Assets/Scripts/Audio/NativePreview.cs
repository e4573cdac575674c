/*
 * Plays a downloaded audio clip on its own AudioSource, apart from the synced music, and mutes
 * that music while the clip plays. The static calls all reach one instance, which Play creates on
 * first use. Begin ends any running preview, ducks the music and starts a coroutine. The coroutine
 * downloads and plays the clip, then waits until the time limit passes or the clip stops. End then
 * stops the audio, clears the clip and restores the music volume. The query methods return -1
 * until an instance and a clip exist.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace NorsaVia.Audio
{
    /// <summary>
    /// Short side-previews: plays a window of a media URL through a separate
    /// AudioSource, independent of jukebox sync (MusicManager.PlayTrack owns
    /// the synced track and is untouched). The music is ducked while a
    /// preview plays.
    /// </summary>
    public class NativePreview : MonoBehaviour
    {
        private static NativePreview instance;
        private AudioSource src;
        private Coroutine routine;
        private bool playing;
        private bool ducked;
        private float limitAt = -1f;

        /// <summary>
        /// Only Play creates the instance; Stop and the queries check the static field directly, so
        /// calling them first never creates an object.
        /// </summary>
        private static NativePreview I
        {
            get
            {
                if (instance == null)
                {
                    var go = new GameObject("NativePreview");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<NativePreview>();
                    instance.src = go.AddComponent<AudioSource>();
                    instance.src.playOnAwake = false;
                    instance.src.volume = 0.6f;
                }
                return instance;
            }
        }

        public static void Play(string url, int seconds) { I.Begin(url, seconds); }
        public static void Stop() { if (instance != null) instance.End(); }
        public static int IsPlaying() { return instance != null && instance.playing ? 1 : 0; }
        public static void Seek(double seconds)
        {
            if (instance == null || instance.src.clip == null || double.IsNaN(seconds)) return;
            // Keeps the position 0.05 s short of the end; for a 10 s clip, Seek(12) lands at 9.95
            // and Seek(-3) at 0.
            instance.src.time = Mathf.Clamp((float)seconds, 0, Mathf.Max(0, instance.src.clip.length - 0.05f));
        }
        public static double Time_() { return instance != null && instance.src.clip != null ? instance.src.time : -1; }
        public static double Duration() { return instance != null && instance.src.clip != null ? instance.src.clip.length : -1; }

        private void Begin(string url, int seconds)
        {
            // Stops the previous download coroutine and clip first, so only one preview loads or
            // plays at a time.
            End();
            playing = true;
            Duck(true);
            // A value of zero or less means no limit, so the clip plays to its end.
            limitAt = seconds > 0 ? seconds : -1f;
            routine = StartCoroutine(Load(url));
        }

        private IEnumerator Load(string url)
        {
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.UNKNOWN))
            {
                req.timeout = 120;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[Preview] " + req.error);
                    End();
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null) { End(); yield break; }
                src.clip = clip;
                src.time = 0;
                src.Play();
            }
            float started = Time.unscaledTime;
            while (playing)
            {
                yield return null;
                if (limitAt > 0 && Time.unscaledTime - started >= limitAt) break;
                // Ends the loop once the clip has stopped with its time back near 0. The check
                // waits half a second after playback starts before it applies.
                if (!src.isPlaying && src.time <= 0.01f && Time.unscaledTime - started > 0.5f) break;
            }
            End();
        }

        private void End()
        {
            if (routine != null) { StopCoroutine(routine); routine = null; }
            if (src != null) { src.Stop(); src.clip = null; }
            playing = false;
            Duck(false);
        }

        private void Duck(bool on)
        {
            // Forwards only real changes, so repeated End calls don't call SetDucked again; the
            // call is skipped when no MusicManager exists.
            if (on == ducked) return;
            ducked = on;
            MusicManager.Instance?.SetDucked(on);
        }
    }
}
