// Stand-in for Unity's Application: paths, platform, quit flag and the log event.
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        LinuxPlayer = 13
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2
    }

    /// <summary>The running player: its folders, platform and lifetime.</summary>
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static string s_DataPath;
        static string s_PersistentDataPath;
        static string s_StreamingAssetsPath;

        /// <summary>Raised for every Debug log line.</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>Raised when the app is opened through a link (the stand-in gets none).</summary>
        public static event Action<string> deepLinkActivated;

        /// <summary>Set by Quit; the player stand-in reads it and ends the run.</summary>
        public static bool StandInQuitRequested { get; internal set; }

        public static bool isPlaying
        {
            get { return true; }
        }

        public static RuntimePlatform platform
        {
            get { return RuntimePlatform.LinuxPlayer; }
        }

        /// <summary>The page URL of a WebGL build: empty outside a browser.</summary>
        public static string absoluteURL
        {
            get { return ""; }
        }

        public static bool runInBackground { get; set; }

        public static NetworkReachability internetReachability
        {
            get { return NetworkReachability.ReachableViaLocalAreaNetwork; }
        }

        /// <summary>
        /// The repository's src/Assets folder, found upwards from the program's folder, the working folder,
        /// or (when built elsewhere with --artifacts-path) this source file's folder.
        /// </summary>
        public static string dataPath
        {
            get
            {
                if (s_DataPath == null)
                {
                    s_DataPath = FindAssets(AppContext.BaseDirectory) ?? FindAssets(Environment.CurrentDirectory)
                        ?? FindAssets(Path.GetDirectoryName(SourceFile())) ?? Path.Combine(AppContext.BaseDirectory, "Assets");
                }
                return s_DataPath;
            }
            internal set { s_DataPath = value; }
        }

        static string FindAssets(string start)
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                string assets = Path.Combine(dir.FullName, "src", "Assets");
                if (Directory.Exists(assets))
                {
                    return assets;
                }
            }
            return null;
        }

        static string SourceFile([CallerFilePath] string path = "")
        {
            return path;
        }

        /// <summary>dataPath's StreamingAssets folder, unless a test points it elsewhere.</summary>
        public static string streamingAssetsPath
        {
            get { return s_StreamingAssetsPath ?? Path.Combine(dataPath, "StreamingAssets"); }
            internal set { s_StreamingAssetsPath = value; }
        }

        /// <summary>A writable folder kept between runs (created on first use).</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    s_PersistentDataPath = Path.Combine(Path.GetTempPath(), "NorsaVia", "persistent");
                }
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
            internal set { s_PersistentDataPath = value; }
        }

        /// <summary>Opening a browser is not possible here: the URL is logged.</summary>
        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
        }

        /// <summary>Asks the player to quit: OnApplicationQuit is sent at the end of this frame, and the player runs no frame after it.</summary>
        public static void Quit()
        {
            StandInQuitRequested = true;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        internal static void ResetState()
        {
            StandInQuitRequested = false;
            runInBackground = false;
        }
    }
}
