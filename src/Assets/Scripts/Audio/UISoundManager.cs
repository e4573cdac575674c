/*
 * Plays each UISound as a short tone made in code, through one AudioSource on a GameObject that
 * survives scene loads. The static Play creates that object on first use. AddComponent runs Awake
 * at once, which registers the instance and adds the AudioSource, and Awake destroys any later
 * copy. Each sound's clip is built by MakeTone the first time it is asked for and cached for later
 * calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Audio
{
    /// <summary>
    /// Plays the short interface sounds (<see cref="UISound"/>) through one shared
    /// AudioSource, made on the first Play. The clips are short tones made in code.
    /// </summary>
    public class UISoundManager : MonoBehaviour
    {
        /// <summary>
        /// Cleared in OnDestroy, so the next Play builds a fresh manager.
        /// </summary>
        private static UISoundManager instance;
        public static UISoundManager Instance => instance;

        private const int SampleRate = 22050;

        private AudioSource source;
        private readonly Dictionary<UISound, AudioClip> clips = new Dictionary<UISound, AudioClip>();

        /// <summary>Plays one interface sound over whatever is playing.</summary>
        public static void Play(UISound sound)
        {
            if (instance == null)
            {
                GameObject go = new GameObject("UISoundManager");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<UISoundManager>();
            }
            instance.PlayClip(sound);
        }

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void PlayClip(UISound sound)
        {
            // Re-adds the source if it is missing when a clip is played.
            if (source == null) source = gameObject.AddComponent<AudioSource>();
            if (!clips.TryGetValue(sound, out AudioClip clip))
            {
                clip = MakeTone(sound);
                clips[sound] = clip;
            }
            // PlayOneShot lets a new sound overlap one already playing instead of stopping it.
            source.PlayOneShot(clip);
        }

        /// <summary>A short fading sine tone, its pitch and length picked per sound.</summary>
        private static AudioClip MakeTone(UISound sound)
        {
            float hz, seconds;
            switch (sound)
            {
                case UISound.ButtonClick: hz = 1200f; seconds = 0.04f; break;
                case UISound.ChatMessage: hz = 880f; seconds = 0.12f; break;
                case UISound.FocusDone: hz = 660f; seconds = 0.35f; break;
                case UISound.FurniturePlace: hz = 220f; seconds = 0.10f; break;
                // Sit and any other value land here: 330 Hz for 0.08 s.
                default: hz = 330f; seconds = 0.08f; break;
            }
            // Sample count from the length, e.g. ButtonClick: 22050 × 0.04 = 882 samples.
            int n = (int)(SampleRate * seconds);
            float[] data = new float[n];
            for (int i = 0; i < n; i++)
                data[i] = Mathf.Sin(2f * Mathf.PI * hz * i / SampleRate) * 0.25f * (1f - (float)i / n);
            // One mono channel, not streamed; the name carries the enum value, such as
            // "ui_ButtonClick".
            AudioClip clip = AudioClip.Create("ui_" + sound, n, 1, SampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
