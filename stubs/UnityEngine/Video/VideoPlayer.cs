// Stand-in for Unity's VideoPlayer (UnityEngine.Video): keeps its settings; it cannot decode video, so preparing reports an error.
namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        RenderTexture = 2,
        APIOnly = 4
    }

    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1
    }

    public enum VideoAudioOutputMode
    {
        None = 0
    }

    /// <summary>Plays a video into a texture; the stand-in has no decoder.</summary>
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event ErrorEventHandler errorReceived;

        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.RenderTexture;
        public VideoSource source { get; set; }
        public string url { get; set; }
        public RenderTexture targetTexture { get; set; }

        /// <summary>Never true: nothing is decoded.</summary>
        public bool isPrepared { get; private set; }

        public bool isPlaying { get; private set; }

        /// <summary>Frame size in pixels; 0 until prepared.</summary>
        public uint width { get; private set; }

        public uint height { get; private set; }

        /// <summary>Reports at once that the video cannot be decoded here.</summary>
        public void Prepare()
        {
            errorReceived?.Invoke(this, "VideoPlayer cannot play " + url + ": no video decoder in this player.");
        }

        public void Play()
        {
            if (isPrepared)
            {
                isPlaying = true;
            }
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }
}
