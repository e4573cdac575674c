// Stand-in for Unity's audio: clips keep their samples, sources keep time on the game clock; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioType
    {
        UNKNOWN = 0
    }

    /// <summary>Sound samples in memory.</summary>
    public sealed class AudioClip : Object
    {
        float[] m_Data;

        AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>Length in seconds.</summary>
        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            var clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            clip.m_Data = new float[lengthSamples * channels];
            return clip;
        }

        /// <summary>Copies samples in from the sample offset.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, m_Data.Length - start);
            Array.Copy(data, 0, m_Data, start, n);
            return true;
        }
    }

    /// <summary>Plays a clip: playback time runs on the game's unscaled clock, so a clip ends when its length has passed.</summary>
    public class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        bool m_Playing;
        float m_StartTime;
        float m_StartOffset;

        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }

        public AudioClip clip
        {
            get { return m_Clip; }
            set
            {
                m_Clip = value;
                m_Playing = false;
                m_StartOffset = 0f;
            }
        }

        float Elapsed
        {
            get { return m_StartOffset + (Time.unscaledTime - m_StartTime); }
        }

        public bool isPlaying
        {
            get { return m_Playing && m_Clip != null && (loop || Elapsed < m_Clip.length); }
        }

        /// <summary>Playback position in seconds.</summary>
        public float time
        {
            get
            {
                if (m_Clip == null || !m_Playing)
                {
                    return m_StartOffset;
                }
                float t = Elapsed;
                if (loop && m_Clip.length > 0f)
                {
                    return t % m_Clip.length;
                }
                // A finished clip stays at its end.
                return Mathf.Min(t, m_Clip.length);
            }
            set
            {
                m_StartOffset = value;
                m_StartTime = Time.unscaledTime;
            }
        }

        public void Play()
        {
            m_Playing = true;
            m_StartTime = Time.unscaledTime;
        }

        public void Stop()
        {
            m_Playing = false;
            m_StartOffset = 0f;
        }

        /// <summary>Plays the clip once over whatever plays; nothing is heard in the stand-in.</summary>
        public void PlayOneShot(AudioClip clip)
        {
        }
    }

    /// <summary>The ears of the scene.</summary>
    public class AudioListener : Behaviour
    {
        /// <summary>Pauses all sound; kept as set.</summary>
        public static bool pause { get; set; }
    }
}
