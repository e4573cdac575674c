/*
 * Lets the user choose a picture file, reads it, and accepts it only if its leading bytes match a
 * PNG or GIF signature and, for a file read from disk, it is at most 5 MB. The accepted file, or
 * null, is stored as the pending result and passed to the caller's callback. A single flag blocks
 * a second pick while a dialog is open. A nested component builds the same kind of result from
 * base64 text sent in pieces: it needs Begin, then any number of Chunk calls, then End.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using NorsaVia.Platform;

namespace NorsaVia.UI
{
    /// <summary>
    /// Picks a PNG/GIF picture for a project card through the desktop file picker.
    /// </summary>
    public static class ProjectImageUpload
    {
        /// <summary>
        /// 5 × 1024 × 1024 bytes; a file of exactly this size passes because the check below uses
        /// &lt;=.
        /// </summary>
        private const int MaxBytes = 5242880;

        public static bool ForcePickerForTest;

        private static Action<PickedFile> callback;
        /// <summary>
        /// Set before the dialog opens and cleared first in its callback, so a Pick call during an
        /// open dialog returns without ever invoking its onPicked.
        /// </summary>
        private static bool picking;
        private static PickReceiver receiver;

        public static PickedFile Pending { get; private set; }

        /// <summary>
        /// Hands back the last result once; a second call returns null until another pick
        /// completes.
        /// </summary>
        public static PickedFile TakePending()
        {
            PickedFile file = Pending;
            Pending = null;
            return file;
        }

        public static bool PickerAvailable
        {
            get { return DesktopFilePicker.Available; }
        }

        public static void Pick(Action<PickedFile> onPicked)
        {
            if (picking)
            {
                return;
            }
            picking = true;
            DesktopFilePicker.Pick("PNG or GIF picture", new string[] { "png", "gif" }, path =>
            {
                picking = false;
                // Stays null on a cancelled dialog (null path), an unrecognised signature,
                // oversized data or a read error, and that null then replaces any earlier pending
                // file.
                PickedFile file = null;
                try
                {
                    if (path != null)
                    {
                        // The whole file is read before the size is checked, so the limit does not
                        // bound this read.
                        byte[] data = File.ReadAllBytes(path);
                        string ext = ExtOf(data);
                        if (ext != null && data.Length <= MaxBytes)
                        {
                            file = new PickedFile { Data = data, Ext = ext };
                        }
                        else
                        {
                            Debug.LogWarning("[ProjectImageUpload] picked file is not a PNG/GIF under 5 MB");
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[ProjectImageUpload] " + e.Message);
                }
                Pending = file;
                onPicked?.Invoke(file);
            });
        }

        /// <summary>
        /// PNG needs more than 8 bytes and GIF more than 6; shorter or null data returns null even
        /// if the leading bytes match.
        /// </summary>
        private static string ExtOf(byte[] data)
        {
            if (data != null && data.Length > 8 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71)
            {
                return "png";
            }
            if (data != null && data.Length > 6 && data[0] == 71 && data[1] == 73 && data[2] == 70)
            {
                return "gif";
            }
            return null;
        }

        private static PickReceiver GetReceiver()
        {
            if (receiver != null)
            {
                return receiver;
            }
            GameObject go = new GameObject("ProjectImageUploadReceiver", typeof(PickReceiver));
            UnityEngine.Object.DontDestroyOnLoad(go);
            receiver = go.GetComponent<PickReceiver>();
            return receiver;
        }

        public class PickedFile
        {
            public byte[] Data;
            public string Ext;
        }

        private class PickReceiver : MonoBehaviour
        {
            public Action<PickedFile> done;
            /// <summary>
            /// Null outside a Begin–End pair, so Chunk calls before Begin are dropped silently.
            /// </summary>
            private StringBuilder buffer;

            public void Begin()
            {
                buffer = new StringBuilder();
            }

            public void Chunk(string chunk)
            {
                buffer?.Append(chunk);
            }

            public void End()
            {
                PickedFile file = null;
                try
                {
                    // With no Begin this decodes an empty string to an empty array, which fails
                    // the signature check; malformed base64 throws and is caught below, so done
                    // still runs with null.
                    byte[] data = Convert.FromBase64String(buffer != null ? buffer.ToString() : "");
                    string ext = ExtFromMagic(data);
                    if (ext != null)
                    {
                        file = new PickedFile { Data = data, Ext = ext };
                    }
                    else
                    {
                        Debug.LogWarning("[ProjectImageUpload] picked file is not PNG or GIF");
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[ProjectImageUpload] image decode failed: " + e.Message);
                }
                // After End, further chunks are ignored until Begin is called again.
                buffer = null;
                done?.Invoke(file);
            }

            private static string ExtFromMagic(byte[] data)
            {
                if (data != null && data.Length > 8 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71)
                {
                    return "png";
                }
                if (data != null && data.Length > 6 && data[0] == 71 && data[1] == 73 && data[2] == 70)
                {
                    return "gif";
                }
                return null;
            }
        }
    }
}
