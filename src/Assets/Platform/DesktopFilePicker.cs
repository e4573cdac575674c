/*
 * Shows a native file chooser without blocking the frame. The chooser runs on a worker task and
 * returns its path through a queue that a persistent component drains in Update. Only one pick
 * runs at a time; a second call gets null at once.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using UnityEngine;

namespace NorsaVia.Platform
{
    public class DesktopFilePicker : MonoBehaviour
    {
        // The native pickers run on a worker thread (a blocking Process.Start) and the
        // caller's continuation MUST land back on the Unity main thread.
        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private static DesktopFilePicker instance;
        /// <summary>
        /// Static, so it is reset only by the queued callback on the main thread, which lets the
        /// next pick start.
        /// </summary>
        private static bool busy;

        public static bool Available => true;

        public static void Pick(string title, string[] extensions, Action<string> done)
        {
            if (!Available || busy) { done?.Invoke(null); return; }
            // The host object is made on first use and kept across scene loads so that Update
            // keeps draining the inbox.
            if (instance == null)
            {
                var host = new GameObject("DesktopFilePicker");
                DontDestroyOnLoad(host);
                instance = host.AddComponent<DesktopFilePicker>();
            }
            busy = true;
            var q = instance.inbox;
            Task.Run(() =>
            {
                string path = null;
                try { path = Run(title, extensions); }
                catch (Exception e) { Debug.LogWarning("[FilePicker] " + e.Message); }
                // Whitespace or empty output becomes null, and real paths lose the trailing
                // newline from the script output.
                q.Enqueue(() => { busy = false; done?.Invoke(string.IsNullOrWhiteSpace(path) ? null : path.Trim()); });
            });
        }

        void Update()
        {
            while (inbox.TryDequeue(out var a)) a();
        }

        static string Run(string title, string[] extensions)
        {
            // Builds a list literal such as {"png", "jpg"} for the script, escaping backslashes
            // and quotes in each extension.
            var filter = "{" + string.Join(", ", Array.ConvertAll(extensions,
                e => "\"" + (e ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")) + "}";
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/osascript")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add("tell application \"System Events\" to activate");
            psi.ArgumentList.Add("-e");
            // Quotes in the title become apostrophes so they cannot end the string literal early.
            psi.ArgumentList.Add("POSIX path of (choose file with prompt \"" + (title ?? "Choose a file").Replace("\\", "\\\\").Replace("\"", "'")
                                 + "\" of type " + filter + ")");
            return Exec(psi);
        }

        static string Exec(System.Diagnostics.ProcessStartInfo psi)
        {
            using var p = System.Diagnostics.Process.Start(psi);
            // Output is read to the end before waiting so the child cannot block on a full pipe; a
            // nonzero exit gives null.
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0 ? o : null;
        }
    }
}
