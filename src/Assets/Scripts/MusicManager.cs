using System.Collections;
using NorsaVia.Network;
using UnityEngine;
using UnityEngine.Networking;

namespace NorsaVia.Audio
{
    /// <summary>
    /// Owns the synced jukebox AudioSource. One track at a time; starting, streaming or stopping
    /// always discards the previous clip.
    /// </summary>
    public class MusicManager : MonoBehaviour
    {
        private static MusicManager instance;
        public static MusicManager Instance => instance;

        private AudioSource audioSource;
        private Coroutine loadCoroutine;

        private bool needsGesture;
        public bool IsPlaying => audioSource != null && audioSource.isPlaying;
        public bool NeedsUserGesture => needsGesture;
        private bool ducked;

        private float volume = 0.3f;
        public float Volume => volume;

        /// <summary>
        /// True once the loaded clip reached its end: the engine stopped
        /// after running through the full duration.
        /// </summary>
        public bool Ended => audioSource != null && audioSource.clip != null &&
                              !audioSource.isPlaying &&
                              audioSource.time >= audioSource.clip.length - 0.05f;

        private void Awake()
        {
            // The last instance to wake becomes Instance; it stays null until one wakes.
            instance = this;
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.volume = volume;
            audioSource.loop = false; // the room owner advances tracks
        }

        /// <summary>Loads a track from a URL and starts it at the given position.</summary>
        public void PlayTrack(string url, double offsetSeconds)
        {
            if (string.IsNullOrEmpty(url)) return;
            if (loadCoroutine != null) { StopCoroutine(loadCoroutine); loadCoroutine = null; }
            // Stops the earlier load before it can finish, so a slow download cannot replace this
            // newer track. The old clip is destroyed to free its audio memory.
            if (audioSource != null) { audioSource.Stop(); if (audioSource.clip != null) Destroy(audioSource.clip); audioSource.clip = null; }
            loadCoroutine = StartCoroutine(LoadAndPlay(url, (float)offsetSeconds));
        }

        /// <summary>
        /// Switches to a live radio URL: no file, no seek. Any loaded track is
        /// stopped; the stream is not played through the local AudioSource.
        /// </summary>
        public void PlayStream(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            if (loadCoroutine != null) { StopCoroutine(loadCoroutine); loadCoroutine = null; }
            if (audioSource != null) { audioSource.Stop(); if (audioSource.clip != null) Destroy(audioSource.clip); audioSource.clip = null; }
        }

        /// <summary>Current playback position in seconds, or -1 when there is no local clip.</summary>
        public double CurrentPosition =>
            audioSource != null && audioSource.clip != null ? audioSource.time : -1;

        /// <summary>Duration of the loaded clip, or 0 when none is loaded.</summary>
        public double TrackDuration =>
            audioSource != null && audioSource.clip != null ? audioSource.clip.length : 0;

        /// <summary>Stops the current track.</summary>
        public void Stop()
        {
            if (loadCoroutine != null) { StopCoroutine(loadCoroutine); loadCoroutine = null; }
            if (audioSource != null) { audioSource.Stop(); if (audioSource.clip != null) Destroy(audioSource.clip); audioSource.clip = null; }
            needsGesture = false;
        }

        public void SetVolume(float vol)
        {
            volume = Mathf.Clamp01(vol);
            // While ducked, the new volume is only stored and is applied when un-ducked.
            if (audioSource != null) audioSource.volume = ducked ? 0f : volume;
        }

        /// <summary>
        /// Mutes the music without disturbing playback: the same track keeps
        /// advancing, so un-ducking is never a pause or a reload.
        /// </summary>
        public void SetDucked(bool on)
        {
            // Only the volume changes; position and clip are kept, so un-ducking resumes at the
            // live point.
            ducked = on;
            if (audioSource != null) audioSource.volume = ducked ? 0f : volume;
        }

        private IEnumerator LoadAndPlay(string url, float offsetSeconds)
        {
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.UNKNOWN))
            {
                req.timeout = 120;
                req.SendWebRequest();
                while (!req.isDone) yield return null;

                // Only connection and protocol errors stop here; other results go on to
                // GetContent.
                if (req.result == UnityWebRequest.Result.ConnectionError ||
                    req.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.LogWarning("[MusicManager] Track error: " + req.error);
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null)
                {
                    Debug.LogWarning("[MusicManager] Track could not be decoded: " + url);
                    yield break;
                }

                audioSource.clip = clip;
                // The start offset is clamped into the clip: 250 on a 200 s clip lands at 200, and
                // a negative offset lands at 0.
                audioSource.time = Mathf.Clamp(offsetSeconds, 0, clip.length);
                audioSource.Play();
                Debug.Log($"[MusicManager] Track playing at {audioSource.time:F2}s");
            }
        }
    }
}
